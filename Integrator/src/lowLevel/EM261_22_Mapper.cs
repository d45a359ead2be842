/*
 * Mapper that also accepts the "EM261k_205" model, besides its base's "EM261k".
 */
namespace Integrator.lowLevel
{
	class EM261_22_Mapper : EM261_to261_205
	{
		public EM261_22_Mapper() : base()
		{
			compatibleDevs.Add("EM261k_205");
		}
	}
}
