/*
 * Holds a named user script and runs it with the NReco LambdaParser. Execute gives the script the
 * caller's args, the helper as calculationHelper and ch, and the helper's vars. It applies the
 * same quote and keyword rewrite as Calculation, evaluates each non-empty statement between
 * semicolons and returns the last value.
 */
using System.Collections.Generic;
using System.Linq;

namespace ConfiguratorTypes.Devices.Schemas
{
    public class CalculationMethod
    {
        public CalculationMethod(string name, string source, ENCalculationMethodType methodType)
        {
            Name = name;
            Source = source;
            MethodType = methodType;
        }

        /// <summary>
        /// Название метода.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Исходный текст метода.
        /// </summary>
        public string Source { get; }

        /// <summary>
        /// Тип метода.
        /// </summary>
        public ENCalculationMethodType MethodType { get; }

        public object Execute(NReco.Linq.LambdaParser lambdaParser, CalculationHelper calculationHelper, Dictionary<object, object> args)
        {
            Dictionary<string, object> vars = new Dictionary<string, object>
            {
                {"args", args},
                {"calculationHelper", calculationHelper},
                {"ch", calculationHelper },
                {"vars", calculationHelper.vars }
            };
            var conditions = Source.Replace('\'', '\"')
                .Replace(" more ", " > ").Replace(" less ", " < ")
                .Replace(" and ", " && ").Replace(" or ", " || ")
                .Split(';').ToList();

            object result = null;
            for (var i = 0; i < conditions.Count; i++)
            {
                if (conditions[i].Trim().Length == 0)
                {
                    continue;
                }
                // Exceptions are not caught here and reach the caller unchanged.
                result = lambdaParser.Eval(conditions[i], vars);
            }

            return result;
        }
    }
}
