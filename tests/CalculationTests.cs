/*
 * Runs short scripts through Calculation on the sample device and checks the type and value of
 * each result: ints stay int, scaled values come back as double, comparisons give bool, and
 * register writes reach UiConfig.
 */
using System;
using System.Collections.Generic;
using ConfiguratorTypes.Devices.Schemas;
using Xunit;

namespace ConfiguratorTests
{
    public class CalculationTests
    {
        [Fact]
        public void Expression_ComparesAndCalculatesObjectValues()
        {
            var device = Sample.Device();
            // Copies the schema's methods and appends a Common method inc, which returns a dict
            // whose entry 0 is args[0] + 1 when args[0] exceeds 1 and 0 otherwise.
            var methods = new List<CalculationMethod>(device.Schema.CalculationMethods)
            {
                new CalculationMethod("inc", "ch.dict(0, args[0] more 1 ? args[0] + 1 : 0)", ENCalculationMethodType.Common)
            };
            var calc = new Calculation(device, device.UiConfig, methods, false);

            Assert.Equal(true, calc.Execute("ch.setVar('a', 5); ch.getVar('a') more 4 and vars['a'] + 1 == 6;"));
            Assert.Equal(-2.5, calc.Execute("ch.getVar('a') * -0.5"));
            Assert.Equal(-32768, calc.Execute("-32768"));
            Assert.Equal(20.0, calc.Execute("ch.getRegVal(1)"));
            Assert.Equal(100.0, calc.Execute("ch.maxInDictionary(ch.um('limits'))"));
            // getVar('a') is 5, so inc gets 4; 4 exceeds 1, so entry 0 is 5.
            Assert.Equal(5, calc.Execute("ch.um('inc', ch.dict(0, ch.getVar('a') - 1))[0]"));
            Assert.Equal("readwrite", calc.Execute("ch.getVar('a') less 2.5 or ch.getRegVal(3) == 4 ? 'read' : 'readwrite'"));
            Assert.True((bool)calc.Execute("ch.setRegVal(2, 30)"));
            // The formatted 30 is stored as raw 300 in holding register 2.
            Assert.Equal(300u, device.UiConfig.GetRegisterValue(ENRegisterType.Holding, 2));
            Assert.Null(calc.Execute("  "));
            Assert.StartsWith("Ошибка в строке №1", Assert.ThrowsAny<Exception>(() => calc.Execute("1; ch.noSuchMethod()")).Message);
        }
    }
}
