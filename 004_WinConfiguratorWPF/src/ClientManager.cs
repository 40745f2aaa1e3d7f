/*
 * Keeps the link to the configurator server through a command sender. It tracks the serial ports
 * the server reports, their connection parameters, and which serial or TCP connection is active.
 * The constructor builds the schemas and connects to the server. If the server does not answer, it
 * falls back to offline mode with one default serial entry. It then starts a thread that pings the
 * server every second and updates IsOfflineMode. Device probing connects with given parameters,
 * reads model and modification codes and matches them against the loaded schemas. Live update runs
 * another thread that rereads a device's registers every half second.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

using System.Threading;
using System.Windows;
using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Devices;
using ConfiguratorTypes.Devices.Schemas;
using ConfiguratorTypes.Tools;

// ReSharper disable AssignNullToNotNullAttribute

namespace WinConfiguratorWPF
{
	public class ClientManager
	{
		/// <summary>
		/// Started in the constructor and stopped by Shutdown; its loop reads _isNeedStop and
		/// _isNeedStopServerPing.
		/// </summary>
		private readonly Thread _connectTestThread;
		private readonly Dictionary<string, ConnectorParamsSerialPort> _connParams = new();
		private readonly List<string> _portsNames = new(); // список имен портов к которым есть доступ

		/// <summary>
		/// Set by StartLiveUpdate and cleared by StopLiveUpdate; the register-update worker exits
		/// once it turns false.
		/// </summary>
		private bool _isLiveUpdate;
		private bool _isNeedStop;
		private bool _isNeedStopServerPing;

		public ClientManager()
		{
			ReinitSchemas();
			ReconnectToServer();

			// Started only after ReconnectToServer has assigned CommandSender, because the worker
			// calls it on every pass.
			_connectTestThread = new Thread(TestConnectionWorker);
			_connectTestThread.Start();
		}


		public Devices Devices { get; } = new();

		public Schemas Schemas { get; private set; }

		public ConfiguratorTypes.Protocol.CommandSender CommandSender { get; private set; }

		public IReadOnlyDictionary<string, ConnectorParamsSerialPort> ConnParams => _connParams;
		public IReadOnlyCollection<string> PortsNames => _portsNames;

		public ConnectorParamsSerialPort ActiveConnParam { get; private set; }
		public ConnectorTcpClient ActiveConnParamTcpIp { get; private set; }

		public bool IsOfflineMode { get; private set; }

		/// <summary>
		/// Refreshes the port names from the server and adds default parameters for newly seen
		/// ports; known ports keep their parameters. Ports that disappear are dropped from
		/// _portsNames but stay in _connParams. An empty reply leaves both collections unchanged.
		/// </summary>
		public void UpdatePortList()
		{
			if(IsOfflineMode)
				return;

			// запрашиваем из сервера инфу о доступных портах
			// и если есть другие доступные порты, то создаем их экземпляры
			IReadOnlyCollection<string> ports = CommandSender.SendGetPortList();

			if(ports.Count > 0)
			{
				_portsNames.Clear();
				_portsNames.AddRange(ports);

				for(int i = 0; i < ports.Count; i++)
				{
					if(!_connParams.ContainsKey(ports.ElementAt(i)))
					{
						var connParams = new ConnectorParamsSerialPort {PortName = ports.ElementAt(i)};
						_connParams.Add(ports.ElementAt(i), connParams);
					}
				}
			}
		}

		/// <summary>
		/// Rebuilds all port state with a new HTTP sender. When online, every reported port gets
		/// default parameters, and saved Settings parameters then replace them for ports still
		/// present; saved ports the server did not report are ignored. In both modes at least one
		/// entry exists afterwards, so the First() call cannot fail. Every known device is then
		/// re-probed.
		/// </summary>
		public void ReconnectToServer()
		{
			_connParams.Clear();
			_portsNames.Clear();

			CommandSender = new Protocol.HttpCommandSender();

			IsOfflineMode = !CommandSender.SendTestConnectToServer();
			if(IsOfflineMode)
			{
				MessageBox.Show("Не удалось связаться с сервером, работа в оффлайн режиме",
					"Инициализация", MessageBoxButton.OK, MessageBoxImage.Exclamation);

				var connParams = new ConnectorParamsSerialPort();
				_connParams.Add(connParams.PortName, connParams);
			}
			else
			{
				CommandSender.SendUnlock();

				var _ports = CommandSender.SendGetPortList();

				foreach (var port in _ports)
				{
					var connParams = new ConnectorParamsSerialPort();
					connParams.PortName = port;

					_connParams.Add(port, connParams);
					_portsNames.Add(port);
				}

				// применяем параметры подключения из настроек
				foreach(var kvp in Settings.Instance.SerialParams)
				{
					if (_connParams.ContainsKey(kvp.Key))
						_connParams[kvp.Key] = kvp.Value;
				}

				// The server reported no ports, so a default entry is added to keep
				// ActiveConnParam assignable.
				if (_connParams.Count == 0)
				{
					ConnectorParamsSerialPort connParams = new ConnectorParamsSerialPort();
					_connParams.Add(connParams.PortName, connParams);
				}
			}



			ActiveConnParam = _connParams.First().Value;

			foreach (var dev in Devices.List)
			{
				ReconnectToDev(dev);
			}
		}

		/// <summary>
		/// With isSerialPortOnly set, only devices whose connector is a serial port are re-probed;
		/// otherwise all devices are.
		/// </summary>
		public void ReconnectToDevices(bool isSerialPortOnly = false)
		{
			foreach (var dev in Devices.List.Where(t => !isSerialPortOnly || (isSerialPortOnly && t.ConnectorParams is ConnectorParamsSerialPort)))
			{
				ReconnectToDev(dev);
			}
		}

		public void ReinitSchemas()
		{
			Schemas = new Schemas();
		}

		/// <summary>
		/// Sends the device's connector parameters to the server and records them as the active
		/// serial or TCP connection, chosen by runtime type. It then asks for a connection using
		/// the device's address and schema and stores the outcome in IsCanConnect. A device without
		/// parameters returns false and nothing is sent.
		/// </summary>
		public bool ConnectToDevice(Device dev)
		{
			if(dev.ConnectorParams != null)
			{
				CommandSender.SendSetConnectorParams(dev.ConnectorParams);

				if(dev.ConnectorParams is ConnectorParamsSerialPort)
				{
					ActiveConnParam = (ConnectorParamsSerialPort)dev.ConnectorParams;
				}
				else
				{
					ActiveConnParamTcpIp = (ConnectorTcpClient)dev.ConnectorParams;
				}
			}
			else
			{
				return false;
			}

			bool result = CommandSender.SendConnect(dev.Address, dev.ConnectorParams.GetConnectionType(),
				dev.Schema);

			dev.IsCanConnect = result;

			return result;
		}

		public bool ConnectToDevice(byte devAdr, ConnectorTcpClient connectorTcpIp)
		{
			// A blank EndPointStr is filled from EndPoint, so the parameters sent next carry an
			// endpoint string.
			connectorTcpIp.EndPointStr = !string.IsNullOrWhiteSpace(connectorTcpIp.EndPointStr) ? connectorTcpIp.EndPointStr : connectorTcpIp.EndPoint.ToString();
			CommandSender.SendSetConnectorParams(connectorTcpIp);
			ActiveConnParamTcpIp = connectorTcpIp;

			return CommandSender.SendConnect(devAdr, connectorTcpIp.GetConnectionType());
		}

		public bool ConnectToDevice(byte devAdr, ConnectorParamsSerialPort devConnParams)
		{
			if (devConnParams == null)
				return false;

			// A null or blank port name returns false before anything reaches the server.
			if (devConnParams.PortName == null || devConnParams.PortName.Trim().Length == 0)
				return false;

			CommandSender.SendSetConnectorParams(devConnParams);
			ActiveConnParam = devConnParams;
			return CommandSender.SendConnect(devAdr, devConnParams.GetConnectionType());
		}

		/// <summary>
		/// Returns true in both cases; nothing is sent when the sender is not connected.
		/// </summary>
		public bool DisconnectFromDevice()
		{
			if (!CommandSender.IsConnected)
				return true;

			CommandSender.SendDisconnect();
			return true;
		}

		/// <summary>
		/// Replaces the stored Settings entries with every current port's parameters, then sends
		/// the active serial parameters to the server.
		/// </summary>
		public void ApplyParams()
		{
			Settings.Instance.SerialParams.Clear();

			foreach(var param in ConnParams)
			{
				Settings.Instance.SerialParams.Add(param.Key, param.Value);
			}

			SendConnectionSettings();
		}

		private void SendConnectionSettings()
		{
			if (ConnParams.Count == 0)
				return;

			if (ActiveConnParam.PortName.Trim().Length == 0)
				return;

			// On rejection, ActiveConnParam becomes whatever serial parameters the server reports,
			// or a new default object if the reply is not serial-port parameters.
			if (!CommandSender.SendSetConnectorParams(ActiveConnParam))
			{
				MessageBox.Show("Не удалось подключиться к серверу. Доступно только offline-редактирование");
				var connParams = CommandSender.SendGetConnectorParams() as ConnectorParamsSerialPort;

				if (connParams == null)
					connParams = new();

				ActiveConnParam = connParams;
				return;
			}
		}

		/// <summary>
		/// Probes a device with its own connector parameters and sets IsOnline and IsCanConnect. A
		/// schema found by codes counts only when it is the same model as the device's schema. If
		/// no schema matches and the device's schema has no model or modification codes, a direct
		/// connect is tried instead and closed afterwards. Devices without parameters stay offline.
		/// </summary>
		public void ReconnectToDev(Device dev)
		{
			dev.IsOnline = false;
			dev.IsCanConnect = false;

			if(dev.ConnectorParams != null)
			{
				DeviceSchema foundSchema = null;

				if (dev.ConnectorParams is ConnectorParamsSerialPort)
					foundSchema = FindDeviceSchema(dev.Address, (ConnectorParamsSerialPort)dev.ConnectorParams);
				else
					foundSchema = FindDeviceSchema(dev.Address, (ConnectorTcpClient)dev.ConnectorParams);

				if (foundSchema != null)
				{
					if (foundSchema.IsSameModelSchema(dev.Schema))
					{
						dev.IsOnline = true;
						dev.IsCanConnect = true;
					}
					else
					{
						dev.IsOnline = false;
						dev.IsCanConnect = false;
					}
				}
				else
				{
					if (dev.Schema.ModelCodes.Count == 0 && dev.Schema.ModificationCodes.Count == 0)
					{
						if (ConnectToDevice(dev))
						{
							dev.IsOnline = true;
							dev.IsCanConnect = true;
						}
						else
						{
							dev.IsOnline = false;
							dev.IsCanConnect = false;
						}
						CommandSender.SendDisconnect();
					}
				}
			}
		}

		/// <summary>
		/// Returns true at once if an update is already running. Otherwise it connects first and
		/// only then sets the flag and starts a worker thread that receives the device.
		/// </summary>
		public bool StartLiveUpdate(Device device)
		{
			if(_isLiveUpdate)
				return true;

			if(device == null)
				return false;

			if(!ConnectToDevice(device))
				return false;

			_isLiveUpdate = true;

			var thread = new Thread(UpdateDeviceWorker);
			thread.Start(device);

			return true;
		}

		public void StopLiveUpdate()
		{
			_isLiveUpdate = false;
			DisconnectFromDevice();
		}

		public void Shutdown()
		{
			StopLiveUpdate();
			_isNeedStop = true;
			_connectTestThread.Abort();
		}

		public bool GetIsLiveUpdate()
		{
			return _isLiveUpdate;
		}

		private void UpdateDeviceWorker(object dev)
		{
			var device = (Device)dev;

			// Stops when the server connection drops or the flag is cleared; read errors are
			// swallowed so one failed poll does not end the loop.
			while(CommandSender.IsConnected && _isLiveUpdate)
			{
				try
				{
					device.ReadAllRegisterData();
				}
				catch
				{
					// ignored
				}

				Thread.Sleep(500);
			}
		}

		/// <summary>
		/// Connects, reads the model and modification codes over the serial port, and returns the
		/// first schema listing both codes, or null. The connection is closed before returning
		/// whether or not a schema matched.
		/// </summary>
		public DeviceSchema FindDeviceSchema(byte devAdr, ConnectorParamsSerialPort devConnParams)
		{
			if(!ConnectToDevice(devAdr, devConnParams))
				return null;

			ushort model = CommandSender.SendReadModel(devAdr, ENConnectorType.SerialPort);
			ushort modification = CommandSender.SendReadModification(devAdr, ENConnectorType.SerialPort);
			DeviceSchema foundSchema = null;

			foreach(var item in Schemas.SchemasByModel)
			{
				if (item.Value.ModelCodes.Contains(model) && item.Value.ModificationCodes.Contains(modification))
				{
					foundSchema = item.Value;
					break;
				}
			}

			DisconnectFromDevice();
			return foundSchema;
		}

		/// <summary>
		/// Matches schemas the same way over TCP. Both reads use the connector's Modbus timeout, or
		/// 100 when it is unset, with a 300 ms pause between them; the connection is left open.
		/// </summary>
		public DeviceSchema FindDeviceSchema(byte devAdr, ConnectorTcpClient connectorTcpIp)
		{
			if (!ConnectToDevice(devAdr, connectorTcpIp))
				return null;

			ushort model = CommandSender.SendReadModel(devAdr, connectorTcpIp.GetConnectionType(), connectorTcpIp.TimeOutModbus ?? 100);
			Thread.Sleep(300);
			ushort modification = CommandSender.SendReadModification(devAdr, connectorTcpIp.GetConnectionType(), connectorTcpIp.TimeOutModbus ?? 100);

			return Schemas.SchemasByModel.Where(pair => pair.Value.ModelCodes.Contains(model) && pair.Value.ModificationCodes.Contains(modification)).Select(t => t.Value).FirstOrDefault();
		}

		/// <summary>
		/// Returns the schema whose Model equals the Model text under Root, or null if none does. A
		/// load failure, a missing Root, or two schemas with that model all throw
		/// ArgumentException.
		/// </summary>
		public DeviceSchema FindDeviceSchemaByConfig(string configFile)
		{
			var doc = new System.Xml.XmlDocument();

			try
			{
				doc.Load(configFile);
			}
			catch
			{
				throw new ArgumentException("Неверный файл конфигурации. Не удается загрузить xml");
			}

			var rootNode = doc.SelectSingleNode("Root");

			if (rootNode == null)
				throw new ArgumentException("Неверный файл конфигурации. Корневой узел не найден");

			string modelStr = rootNode.GetString("Model", "");
			DeviceSchema configSchema = null;

			foreach (var item in Schemas.SchemasByModel)
			{
				if (item.Value.Model == modelStr)
				{
					if (configSchema != null)
						throw new ArgumentException("Существует несколько схем с такой моделью устройства: " + modelStr);

					configSchema = item.Value;
				}
			}

			return configSchema;

		}

		/// <summary>
		/// Orders the registers by descending Priority using pairwise swaps, so priorities 1, 3, 2
		/// come out as 3, 2, 1. Equal priorities are not guaranteed to keep their input order.
		/// </summary>
		public List<Register> SortRegistersByPriority(IReadOnlyDictionary<ushort, Register> registersToSort)
		{
			List<Register> sortedRegisters = registersToSort.Values.ToList();

			if (sortedRegisters.Count > 1)
			{
				for (int i = 0; i < sortedRegisters.Count; i++)
				{
					for (int j = i + 1; j < sortedRegisters.Count; j++)
					{
						if (sortedRegisters[i].Priority < sortedRegisters[j].Priority)
						{
							Register temp = sortedRegisters[i];
							sortedRegisters[i] = sortedRegisters[j];
							sortedRegisters[j] = temp;
						}
					}
				}
			}

			return sortedRegisters;
		}

		/// <summary>
		/// These only toggle the flag checked by the ping worker; the thread itself keeps running.
		/// </summary>
		public void StartServerPing()
		{
			_isNeedStopServerPing = false;
		}

		public void StopServerPing()
		{
			_isNeedStopServerPing = true;
		}

		/// <summary>
		/// Tests the server once a second until _isNeedStop is set; an exception leaves
		/// IsOfflineMode unchanged.
		/// </summary>
		private void TestConnectionWorker()
		{
			while (!_isNeedStop)
			{
				if (!_isNeedStopServerPing)
				{
					try
					{
						if (CommandSender.SendTestConnectToServer())
							IsOfflineMode = false;
						else
							IsOfflineMode = true;
					}
					catch
					{
						//ignore
					}
				}

				Thread.Sleep(1000);
			}
		}
	}

	/// <summary>
	/// Holds serial defaults: ModbusArd 1, ComName COM1, Baud 19200, and Parity and StopBit 0.
	/// </summary>
	internal class ComSettings
	{
		public byte ModbusArd
		{
			get;
			set;
		} = 1;

		public string ComName
		{
			get;
			set;
		} = "COM1";

		public int Baud
		{
			get;
			set;
		} = 19200;

		public short Parity
		{
			get;
			set;
		} = 0;

		public short StopBit
		{
			get;
			set;
		} = 0;
	}
}
