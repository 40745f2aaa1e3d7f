/*
 * Groups a list of options with lists of condition registers and condition values. Priority is 1
 * when both condition lists have entries and 0 when either is empty. Clone copies both condition
 * lists and clones each Option, so the new Set's collections are independent of the source.
 */
using System.Collections.Generic;
using System.Linq;

namespace ConfiguratorTypes.Devices.Schemas
{
    public class Set
    {
        public Set(List<Option> options, List<ushort> conditionRegisters, List<uint> conditionValues)
        {
            // The caller's lists are stored by reference, so later changes to them show through
            // the read-only views.
            ConditionRegisters = conditionRegisters;
            ConditionValues = conditionValues;
            Options = options;
            if (conditionRegisters.Count == 0 || conditionValues.Count == 0)
            {
                Priority = 0;
            }
        }

        /// <summary>
        /// The initializer runs before the constructor body, which may lower the value to 0.
        /// </summary>
        public int Priority { get; } = 1;
        public IReadOnlyCollection<Option> Options { get; }
        public IReadOnlyCollection<ushort> ConditionRegisters { get; }
        public IReadOnlyCollection<uint> ConditionValues { get; }

        public Set Clone()
        {
            // Each Option is cloned, not shared, so changing an option in the copy leaves the
            // source untouched.
            List<Option> options = Options.Select(p => p.Clone()).ToList();
            List<ushort> condRegs = ConditionRegisters.ToList();
            List<uint> condVals = ConditionValues.ToList();
            return new Set(options, condRegs, condVals);
        }
    }
}
