/*
 * These tests check that the device schema loader reads the sample RX100 schema into its model
 * codes, register and coil tables, layout, calculation methods and read settings. They also check
 * that a Device built on that schema applies the onload method and the min/max expressions in each
 * of its three configs. Sample loads schemas either from the bundled file or from XML text written
 * to a temporary file. Its devices get a command sender that throws, so any attempt to reach a
 * server fails the test. Other tests cover number parsing under a dot-decimal culture, 32-bit
 * defaults surviving a reset, and the exception type for each kind of malformed schema.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Linq;
using ConfiguratorTypes.Devices;
using ConfiguratorTypes.Devices.Schemas;
using ConfiguratorTypes.Protocol;
using Xunit;

namespace ConfiguratorTests
{
    /// <summary> Образец схемы клиента (Schemas/RX100.xml, из data клиента) и устройство на ней без сервера. </summary>
    internal static class Sample
    {
        /// <summary>
        /// The path is resolved against the test assembly's base directory, so the schema must be
        /// copied to a Schemas folder beside the test output.
        /// </summary>
        public static readonly string SchemaPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schemas", "RX100.xml");

        public static DeviceSchema Schema() => new DeviceSchema(SchemaPath);

        public static Device Device(DeviceSchema schema = null) => new Device(schema ?? Schema(), 1, new NoServer());

        /// <summary> Схема из текста файла. </summary>
        public static DeviceSchema Load(string xml)
        {
            // GetTempFileName creates an empty file that the XML then overwrites. The finally
            // block deletes it even when the constructor throws, so the bad-schema theory leaves
            // no files behind. Because the schema is used after its file is gone, the constructor
            // must read everything it needs.
            var file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, xml);
                return new DeviceSchema(file);
            }
            finally { File.Delete(file); }
        }

        private class NoServer : CommandSender
        {
            /// <summary>
            /// Every command to the server throws, so these tests pass only if device setup and
            /// expression evaluation run without the server.
            /// </summary>
            protected override CommandResult SendCommand(Command cmd, int timeout = 60000) => throw new InvalidOperationException("сервера нет");
        }
    }

    public class SchemaTests
    {
        [Fact]
        public void SampleSchema_LoadsAndDeviceRunsOnLoadMethodAndMinMaxExpressions()
        {
            var schema = Sample.Schema();
            Assert.Equal("RX100", schema.Model);
            Assert.Equal(new[] { 100 }, schema.ModelCodes);
            Assert.Equal(new[] { 1 }, schema.ModificationCodes);
            Assert.Equal(new ushort[] { 0, 1, 2, 3 }, schema.HoldingRegisters.Keys);
            Assert.Equal(new ushort[] { 0, 1, 2 }, schema.InputRegisters.Keys);
            Assert.Equal(new ushort[] { 0, 1 }, schema.OutputCoils.Keys);
            Assert.Equal(new ushort[] { 0, 1 }, schema.InputCoils.Keys);
            Assert.Equal(new ushort[] { 0, 1, 2, 3 }, schema.Layout.Groups.Single().Registers);
            Assert.Equal(3, schema.Layout.Catalogs.Single().Sets.Single().Options.Count);
            // The arrays are compared element by element, so the OnLoad method has to come before
            // the Common one.
            Assert.Equal(new[] { ENCalculationMethodType.OnLoad, ENCalculationMethodType.Common }, schema.CalculationMethods.Select(m => m.MethodType).ToArray());
            Assert.Equal(ENReadMode.All, schema.ReadWriteParams.ReadMode);
            Assert.Equal(500, schema.ReadWriteParams.ReadModeMs);

            var device = Sample.Device(schema);
            // The limits are checked in all three configs, so each config must get the onload and
            // min/max results on its own.
            foreach (var config in new[] { device.UiConfig, device.OnlineConfig, device.DefaultConfig })
            {
                var setpoint = config.GetRegisterMutableData(ENRegisterType.Holding, 1);
                Assert.Equal(-50, setpoint.MinValue); // ch.getVar('minSetpoint'), заданная onload-методом init
                Assert.Equal(100, setpoint.MaxValue); // ch.getRegVal(2): 1000 * 0.1
                Assert.Equal(-32768, config.GetRegisterMutableData(ENRegisterType.Input, 0).MinValue); // текст "-32768" по умолчанию
            }

            var ui = device.UiConfig;
            ui.SetRegisterFormattedValue(ENRegisterType.Holding, 2, 50);
            // Setting register 2 does not move register 1's limits by itself. The new maximum of
            // 50 only appears after RecalculateUserExpressions runs on this config.
            device.RecalculateUserExpressions(ui);
            Assert.Equal(50, ui.GetRegisterMutableData(ENRegisterType.Holding, 1).MaxValue);
            // A formatted value outside [MinValue, MaxValue] throws IndexOutOfRangeException: 60
            // is above the new maximum of 50, and -60 is below the minimum of -50.
            Assert.Throws<IndexOutOfRangeException>(() => ui.SetRegisterFormattedValue(ENRegisterType.Holding, 1, 60));
            Assert.Throws<IndexOutOfRangeException>(() => ui.SetRegisterFormattedValue(ENRegisterType.Holding, 1, -60));
            // The raw value is still 200, so neither rejected write changed the register.
            Assert.Equal(200u, ui.GetRegisterValue(ENRegisterType.Holding, 1));
        }

        [Fact]
        public void SchemaNumbers_ReadUnderDotCultureAnd32BitDefaultsKept()
        {
            // The previous culture (ru-RU in these tests, set by TestCulture) is saved and
            // restored in finally even if loading throws, so later tests keep it.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
            DeviceSchema schema;
            try
            {
                schema = Sample.Load("<Schema><Model>T</Model><Registers>" +
                    "<Register adr='0' dataType='unsigned' valueFactor='0.1' minValue='1.5' maxValue='100' />" +
                    "<Register adr='2' dataType='uint32be' defaultValue='70000' /></Registers></Schema>");
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
            // The parsed factor and limits are held in the register's MutableDataTemplate.
            var factor = schema.HoldingRegisters[0].MutableDataTemplate;
            Assert.Equal(0.1f, factor.ValueFactor);
            Assert.Equal(1.5, factor.MinValue);

            var config = new DeviceConfig(schema, null, false);
            // 70000 does not fit in 16 bits, so this reads back the full uint32be default rather
            // than 70000 mod 65536 = 4464.
            Assert.Equal(70000u, config.GetRegisterValue(ENRegisterType.Holding, 2));
            // After the value is overwritten with 1, SetDefaultValues(null) has to restore the
            // whole 32-bit default of 70000.
            config.SetRegisterValue(ENRegisterType.Holding, 2, 1);
            config.SetDefaultValues(null);
            Assert.Equal(70000u, config.GetRegisterValue(ENRegisterType.Holding, 2));
        }

        [Theory]
        [InlineData("<Schema><Model>", typeof(ArgumentException))]
        [InlineData("<Root><Model>T</Model></Root>", typeof(ArgumentException))]
        [InlineData("<Schema><Registers><Register adr='1' dataType='float' /></Registers></Schema>", typeof(InvalidCastException))]
        [InlineData("<Schema><Coils><Coil adr='1' type='relay' /></Coils></Schema>", typeof(InvalidCastException))]
        [InlineData("<Schema><ReadWriteSettings><ReadMode>all</ReadMode><WriteMode>all</WriteMode></ReadWriteSettings></Schema>", typeof(InvalidCastException))]
        public void BadSchemaFile_IsRejected(string xml, Type error)
        {
            // IsType requires the exact exception type, not a subclass. Truncated XML and a wrong
            // root element give ArgumentException, while an unknown dataType, an unknown coil type
            // or the mode text "all" give InvalidCastException.
            Assert.IsType(error, Record.Exception(() => Sample.Load(xml)));
        }
    }
}
