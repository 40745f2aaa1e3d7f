/*
 * Checks DeviceConfig and connection helpers without a device. It covers configurations saved as
 * XML and loaded back, and foreign files rejected with the old values kept. It also covers raw
 * register words converted to formatted numbers and back by data type and factor, values printed
 * with the factor's digits, and TCP addresses and connection options parsed from text.
 */
using System;
using System.IO;
using System.IO.Ports;
using ConfiguratorTypes;
using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Devices.Schemas;
using ConfiguratorTypes.Protocol;
using Xunit;

namespace ConfiguratorTests
{
    public class ConfigTests
    {
        [Fact]
        public void DeviceConfig_SavesAndLoadsBack()
        {
            var ui = Sample.Device().UiConfig;
            ui.SetRegisterFormattedValue(ENRegisterType.Holding, 1, -12.5);
            ui.SetRegisterValue(ENRegisterType.Input, 2, 0xBEEF);
            ui.SetCoilVal(ENCoilType.Output, 1, true);
            ui.userComments = "Котельная №2";
            // The saved XML carries every register and coil value plus the user comments, and a
            // fresh device of the same schema then loads it.
            var xml = ui.SaveConfig().OuterXml;

            var loaded = Sample.Device().UiConfig;
            loaded.LoadConfig(xml);
            // -12.5 at a factor of 0.1 is -125, stored as the 16-bit word 65536 - 125 = 65411.
            Assert.Equal(65411u, loaded.GetRegisterValue(ENRegisterType.Holding, 1));
            Assert.Equal(-12.5, loaded.GetRegisterFormattedValue(ENRegisterType.Holding, 1));
            Assert.Equal(0xBEEFu, loaded.GetRegisterValue(ENRegisterType.Input, 2));
            // Holding register 3 was never set and still loads with 5.
            Assert.Equal(5u, loaded.GetRegisterValue(ENRegisterType.Holding, 3));
            Assert.True(loaded.GetRegisterValue(ENCoilType.Output, 1));
            Assert.False(loaded.GetRegisterValue(ENCoilType.Output, 0));
            Assert.Equal("Котельная №2", loaded.userComments);
            // Файл не записан: ошибка, а не тихая потеря
            Assert.Throws<IOException>(() => ui.SaveConfigToFile(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "config.xml")));
        }

        [Theory]
        [InlineData("<Root><Model>RX100</Model>")]
        [InlineData("<Config><Model>RX100</Model></Config>")]
        [InlineData("<Root><Model>RX200</Model><HoldinRegisters><Register adress='3' value='7' /></HoldinRegisters></Root>")]
        public void DeviceConfig_RejectsForeignFile_KeepingValues(string xml)
        {
            var ui = Sample.Device().UiConfig;
            // Each case fails: an unclosed root, a Config root instead of Root, and a file of
            // model RX200. Register 3 keeping 5 shows that nothing was applied before the
            // rejection.
            Assert.Throws<ArgumentException>(() => ui.LoadConfig(xml));
            Assert.Equal(5u, ui.GetRegisterValue(ENRegisterType.Holding, 3));
        }

        /// <summary> Регистр 0 с типом и множителем; регистр 5 хранит число знаков для ссылочного множителя. </summary>
        [Theory]
        [InlineData("signed", "0.1", 65526u, -1.0)]
        [InlineData("unsigned", "0.1", 65526u, 6552.6)]
        [InlineData("hex", "1", 65535u, 65535.0)]
        [InlineData("signed", "-5", 1234u, 12.34)]
        [InlineData("int32be", "1", 4294967295u, -1.0)]
        [InlineData("uint32le", "0.5", 4294967295u, 2147483647.5)]
        [InlineData("floatbe", "1", 0x3FC00000u, 1.5)]
        public void RegisterValue_FormattedByValueFactorAndDataType(string dataType, string valueFactor, uint raw, double formatted)
        {
            // Register 0 is read back as a holding register, and the wide min and max bounds keep
            // every case inside the allowed range.
            var schema = Sample.Load("<Schema><Model>T</Model><Registers>" +
                $"<Register adr='0' dataType='{dataType}' valueFactor='{valueFactor}' minValue='-100000' maxValue='5000000000' />" +
                "<Register adr='5' dataType='unsigned' defaultValue='2' /></Registers></Schema>");
            var config = new DeviceConfig(schema, null);
            config.SetRegisterValue(ENRegisterType.Holding, 0, raw);
            // Examples: signed 65526 is -10, and times 0.1 that gives -1.0. Factor -5 takes its
            // digit count 2 from register 5, so 1234 gives 12.34. floatbe 0x3FC00000 is the IEEE
            // 754 single 1.5.
            Assert.Equal(formatted, config.GetRegisterFormattedValue(ENRegisterType.Holding, 0), 6);

            // Zeroing first makes the formatted-to-raw conversion produce the raw word itself
            // rather than leave the earlier value in place.
            config.SetRegisterValue(ENRegisterType.Holding, 0, 0);
            config.SetRegisterFormattedValue(ENRegisterType.Holding, 0, formatted);
            Assert.Equal(raw, config.GetRegisterValue(ENRegisterType.Holding, 0));
        }

        [Fact]
        public void TcpConnector_AddressTextParsedAndCompared()
        {
            // An address without a port, or an empty one, gives no end point.
            Assert.Null(ConnectorTcpClient.GetEndPoint("127.0.0.1"));
            Assert.Null(ConnectorTcpClient.GetEndPoint(""));
            // Оба прочитаны из XML, как в файле проекта: EndPoint нет, сравнивается текст адреса
            var xml = XMLSerializer.Serialize(new ConnectorTcpClient(ConnectorTcpClient.GetEndPoint("127.0.0.1:502"), true));
            Assert.True(XMLSerializer.Deserialize<ConnectorTcpClient>(xml).IsEqual(XMLSerializer.Deserialize<ConnectorTcpClient>(xml)));
        }

        [Fact]
        public void ConnectionOptionsAndArgumentsReadByText()
        {
            // The option with value 3 is picked, and its text is mapped to the StopBits member of
            // that name.
            Assert.Equal(StopBits.OnePointFive, Utils.RegToStopBits(new[] { new Option(1, "One"), new Option(3, "OnePointFive") }, 3));
            // Текст, что не разбирается, даёт значение по умолчанию
            Assert.Equal(2.5f, new XmlSerializableDictionary<string, string> { ["f"] = "нет" }.getFloatVal("f", 2.5f));
        }

        [Fact]
        public void RegisterValue_PrintedWithDigitsOfFactor()
        {
            var ui = Sample.Device().UiConfig;
            ui.SetRegisterValue(ENRegisterType.Input, 1, 1234);
            // Input 1 prints with two decimals and input 0 with one, each as many as the
            // register's factor has, with a comma as separator.
            Assert.Equal("12,34", ui.PrintRegisterValue(ui.GetRegisterMutableData(ENRegisterType.Input, 1).Register));
            ui.SetRegisterValue(ENRegisterType.Input, 0, 65526);
            Assert.Equal("-1,0", ui.PrintRegisterValue(ui.GetRegisterMutableData(ENRegisterType.Input, 0).Register));
        }
    }
}
