/*
 * EM_261_23_Mapper adds two names to the compatibleDevs list built by EM261_to261_205, and
 * EM_261_25_Mapper adds a third after calling that constructor.
 */
namespace Integrator.lowLevel
{
    class EM_261_23_Mapper: EM261_to261_205
    {
        public EM_261_23_Mapper():base()
        {
            compatibleDevs.Add("EM261_22");
            compatibleDevs.Add("EM261k_205");
        }
    }

    class EM_261_25_Mapper : EM_261_23_Mapper
    {
        public EM_261_25_Mapper()
            : base()
        {
            compatibleDevs.Add("EM261k_23");
        }
    }
}
