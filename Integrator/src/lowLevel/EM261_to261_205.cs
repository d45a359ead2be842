/*
 * Register mapper for the listed models that returns the source array unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Integrator.lowLevel
{
	class EM261_to261_205 : IRegsMapper<s_registr>
	{
		protected List<string> compatibleDevs = new List<string>(); 

		public EM261_to261_205()
		{
			compatibleDevs.Add("EM261k");
		}

		public bool MapExist(string devVer)
		{
			int ind = devVer.IndexOf("_sim");
			// Strips a "_sim" suffix only when it is found at index 2 or later, so "EM261k_sim"
			// matches "EM261k".
			if (ind > 1)
				devVer = devVer.Remove(ind);
			if (compatibleDevs.Contains(devVer))
				return true;
			return false;
		}

		public s_registr[] TransformRegs(s_registr[] sourceRegs, string sourceDevice)
		{
			return sourceRegs;
		}
	}
}
