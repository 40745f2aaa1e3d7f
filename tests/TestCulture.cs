// Культура ru-RU для всех тестов (как на русской Windows): ставится при загрузке сборки тестов.
using System.Globalization;
using System.Threading;

namespace ConfiguratorTests
{
    public static class TestCulture
    {
        public static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

        /// <summary> Ставит ru-RU по умолчанию для новых потоков и текущему потоку; можно вызвать и в своем потоке. </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        public static void Apply()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = Ru;
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = Ru;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    // В net48 этого атрибута нет; компилятор C# 9 принимает объявленный здесь.
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
