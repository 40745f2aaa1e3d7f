/*
 * Sends a protocol command to the server as an HTTP POST. The command is serialized to XML and
 * posted to Settings.Instance.ServerUrl, and the XML reply is deserialized into a CommandResult.
 * If anything throws, the message goes to the console and the freshly constructed CommandResult is
 * returned instead.
 */
using ConfiguratorTypes.Protocol;
using System;
using System.Net;
using System.Text;
using System.IO;

namespace WinConfiguratorWPF.Protocol
{
    class HttpCommandSender : CommandSender
    {
        protected override CommandResult SendCommand(ConfiguratorTypes.Protocol.Command cmd, int timeout = 5000)
        {
            CommandResult result = new CommandResult();

            try
            {
                WebRequest req = WebRequest.Create(Settings.Instance.ServerUrl);
                req.Method = "POST";
                string toSend = XMLSerializer.Serialize(cmd);
                byte[] sendBuffer = Encoding.UTF8.GetBytes(toSend);
                req.ContentType = "text/xml; charset=utf-8";
                // ContentLength is the UTF-8 byte count, which is larger than the character count
                // whenever the XML holds non-ASCII text.
                req.ContentLength = sendBuffer.Length;
                // The timeout is in milliseconds and covers this single request; the default is
                // 5000.
                req.Timeout = timeout;
                // Request stream and response are closed also when writing or reading throws
                using (Stream st = req.GetRequestStream())
                    st.Write(sendBuffer, 0, sendBuffer.Length);
                using (WebResponse wr = req.GetResponse())
                using (Stream st = wr.GetResponseStream())
                {
                    StreamReader sr = new StreamReader(st);
                    string xmlResult = sr.ReadToEnd();
                    result = XMLSerializer.Deserialize<CommandResult>(xmlResult);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            return result;
        }
    }
}
