// Заглушка: placeholder so the build can be tried.
namespace NReco.Linq { public class LambdaParser { public object Eval(string expression, System.Collections.Generic.IDictionary<string, object> vars) { return null; } } }
