// Заменитель NReco.LambdaParser (stand-in replacement): Eval разбирает и вычисляет выражение через DynamicExpresso.Core.
using System.Collections.Generic;
using System.Linq;
using DynamicExpresso;

namespace NReco.Linq
{
    public class LambdaParser
    {
        // LateBindObject: значения типа object сравниваются, считаются и вызываются по их типу во время выполнения.
        private readonly Interpreter _interpreter = new Interpreter(InterpreterOptions.Default | InterpreterOptions.LateBindObject);
        private readonly Dictionary<string, Lambda> _cache = new Dictionary<string, Lambda>();

        public object Eval(string expression, IDictionary<string, object> vars)
        {
            // Переменные типизируются по значению (null - как object); разобранное выражение кешируется по тексту, именам и типам.
            var prms = vars.Select(v => new Parameter(v.Key, v.Value?.GetType() ?? typeof(object), v.Value)).ToArray();
            var key = expression + "|" + string.Join(",", prms.Select(p => p.Name + ":" + p.Type.FullName));
            Lambda lambda;
            lock (_cache)
                if (!_cache.TryGetValue(key, out lambda))
                    _cache[key] = lambda = _interpreter.Parse(expression, prms);
            return lambda.Invoke(prms);
        }
    }
}
