/*
 * Debug window that runs a script against the selected device. It turns the XML typed in
 * tbScriptXML into calculation methods and builds a Calculation over the device and its UI config.
 * It then runs every OnLoad method before the script from tbScript and shows the result or the
 * error message in tbScriptResult. The schema button only asks the client manager to reinitialise
 * schemas.
 */
using ConfiguratorTypes.Devices;
using ConfiguratorTypes.Devices.Schemas;
using ConfiguratorTypes.Tools;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Xml;
namespace WinConfiguratorWPF.Views.Windows
{
    public partial class DebugWindow
    {
        private ClientManager clientManager = null;
        private Device selectedDevice = null;

        public DebugWindow(ClientManager clientManager, Device selectedDevice)
        {
            this.clientManager = clientManager;
            this.selectedDevice = selectedDevice;

            InitializeComponent();
        }

        private void bUpdateSchemas_Click(object sender, RoutedEventArgs e)
        {
            clientManager.ReinitSchemas();
        }

        private void bCalcScript_Click(object sender, RoutedEventArgs e)
        {
            List<CalculationMethod> methods = new List<CalculationMethod>();
            Calculation calc;

            // Empty XML text is allowed, in which case the script runs with no user methods.
            if (tbScriptXML.Text.Length > 0)
            {
                XmlDocument xmlDocument = new XmlDocument();

                try
                {
                    xmlDocument.LoadXml(tbScriptXML.Text);
                }
                catch (Exception ex)
                {
                    tbScriptResult.Text = ex.Message;
                    // Malformed XML stops here, so no script is run.
                    return;
                }

                // Only Method elements directly under a root Calculation element are read.
                XmlNodeList nodeList = xmlDocument.SelectNodes("Calculation/Method");

                foreach (XmlNode node in nodeList)
                {
                    string methodName = node.GetAttributeString("name", "");

                    // Methods with a blank name or a blank body are skipped without any message.
                    if (methodName.Trim().Length == 0)
                        continue;

                    string methodBody = node.InnerText;

                    if (methodBody.Trim().Length == 0)
                        continue;

                    string sMethodType = node.GetAttributeString("type", "common");

                    ENCalculationMethodType methodType = ENCalculationMethodType.Common;

                    // Only "onload", compared after lowercasing and trimming, selects OnLoad; any
                    // other type value stays Common.
                    if (sMethodType.ToLower().Trim() == "onload")
                        methodType = ENCalculationMethodType.OnLoad;

                    // Only CRLF pairs are removed, so a body that uses bare LF keeps its line
                    // breaks.
                    methodBody = methodBody.Replace("\r\n", "").Trim();
                    methodName = methodName.Trim();

                    methods.Add(new CalculationMethod(methodName, methodBody, methodType));
                }
            }

            calc = new Calculation(selectedDevice, selectedDevice.UiConfig, methods, false);

            try
            {
                foreach (CalculationMethod meth in methods)
                {
                    // OnLoad methods run in document order before the user's script, each through
                    // a ch.execUserMethod call with its name.
                    if (meth.MethodType == ENCalculationMethodType.OnLoad)
                        calc.Execute($"ch.execUserMethod('{meth.Name}')");
                }

                object res = calc.Execute(tbScript.Text);

                if (res == null)
                    tbScriptResult.Text = "";
                else
                    tbScriptResult.Text = res.ToString();
            }
            catch (Exception ex)
            {
                tbScriptResult.Text = ex.Message;
            }
        }
    }
}
