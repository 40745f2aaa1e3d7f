/*
 * Saves and loads a device project as XML: a Root with a Name and a Devices list of serialized
 * device descriptors. Loading parses each DeviceDescriptor node and updates a static LoadProgress
 * percentage. The constructor then turns the descriptors into Device objects and adds them to the
 * client manager. Each device is matched to a loaded schema, given TCP or serial parameters,
 * loaded with its UI config, and optionally re-probed. Saving rebuilds the descriptors from the
 * manager's current device list, so the file reflects the live devices rather than what was
 * loaded.
 */
using System;
using System.Collections.Generic;
using ConfiguratorTypes.Connections;
using ConfiguratorTypes.Devices;
using ConfiguratorTypes.Devices.Schemas;
using System.Xml;
using ConfiguratorTypes.Tools;

namespace WinConfiguratorWPF
{
	public class ConfigProject
	{
		/// <summary>
		/// Filled by the loader, then cleared and refilled from the manager's device list on every
		/// save.
		/// </summary>
		private readonly List<DeviceProjDescriptor> _deviceDescriptors;

		private readonly ClientManager _clientManager;

		public ConfigProject(ClientManager clientManager, string fileName, string name, List<DeviceProjDescriptor> deviceDescriptors)
		{
			_clientManager = clientManager;
			_deviceDescriptors = deviceDescriptors;
			FilePath = fileName;
			Name = name;

			CreateDevices();
		}
		
		/// <summary>
		/// Static, so it is shared by all loads; LoadFromFile resets it to 0 first.
		/// </summary>
		public static int LoadProgress { get; private set; } = 0;

		public string Name { get; set; }

		public string FilePath { get; private set; }

		public void SaveToFile()
		{
			SaveToFile(FilePath);
		}

		public void SaveToFile(string fileName)
		{
			// The path is stored first, so later argument-free SaveToFile calls reuse it.
			FilePath = fileName;

			if (FilePath.Length == 0)
				throw new Exception("Имя файла проекта не задано");

			_deviceDescriptors.Clear();
			foreach (Device _device in _clientManager.Devices.List)
			{
				_deviceDescriptors.Add(new DeviceProjDescriptor(_device));
			}

			XmlDocument doc = new XmlDocument();

			doc.CreateXmlDeclaration("1.0", "utf-8", "yes");

			XmlElement rootNode = doc.CreateElement("Root");
			doc.AppendChild(rootNode);

			XmlElement projectNameNode = doc.CreateElement("Name");
			projectNameNode.InnerText = Name;
			rootNode.AppendChild(projectNameNode);

			XmlElement devicesListNode = doc.CreateElement("Devices");
			rootNode.AppendChild(devicesListNode);

			foreach (DeviceProjDescriptor devDescriptor in _deviceDescriptors)
			{
				XmlElement devNode = devDescriptor.SerializeToXml(doc);
				devicesListNode.AppendChild(devNode);
			}

			doc.Save(FilePath);
		}

		public static ConfigProject LoadFromFile(ClientManager clientManager, string fileName)
		{
			List<DeviceProjDescriptor> deviceDescriptors = new List<DeviceProjDescriptor>();
			LoadProgress = 0;

			var doc = new System.Xml.XmlDocument();

			try
			{
				doc.Load(fileName);
			}
			catch
			{
				throw new ArgumentException("Неверный файл проекта. Не удается загрузить проект");
			}

			var rootNode = doc.SelectSingleNode("Root");

			if (rootNode == null)
				throw new ArgumentException("Неверный файл конфигурации. Корневой узел не найден");

			string projectName = rootNode.GetString("Name", "");

			// Only DeviceDescriptor children of Devices are read; descriptors that fail to
			// deserialize are skipped without a message.
			var devicesNodesList = rootNode.SelectNodes("Devices/DeviceDescriptor");

			// With no device nodes the loop never runs, so LoadProgress stays 0 and no division by
			// zero occurs.
			int count = devicesNodesList.Count;
			int cur = 0;

			foreach (XmlNode devDescriptorNode in devicesNodesList)
			{
				DeviceProjDescriptor currentDeviceDescriptor = new DeviceProjDescriptor();

				if (currentDeviceDescriptor.DeserializeFromXml(devDescriptorNode))
				{
					deviceDescriptors.Add(currentDeviceDescriptor);
				}
				// Progress counts every entry once it is handled, so it reaches 100; with 4
				// devices the values are 25, 50, 75 and 100.
				cur += 1;
				LoadProgress = (int)(100f * ((float)cur / (float)count));
			}

			var project = new ConfigProject(clientManager, fileName, projectName, deviceDescriptors);
			return project;
		}

		/// <summary>
		/// A device whose schema cannot be found is reported and left out of the manager's list.
		/// </summary>
		private void CreateDevices()
		{
			foreach (DeviceProjDescriptor deviceDescriptor in _deviceDescriptors)
			{
				DeviceSchema schema = FindSchema(deviceDescriptor);

				if (schema == null)
				{
					System.Windows.MessageBox.Show("Не удалось найти схему: " + deviceDescriptor.SchemaName + " При загрузке проекта");
					continue;
				}

				ConnectorParams connectorParams = null;

				// A TCP connector is used as it is. Otherwise, saved port settings are copied.
				// Failing that, the manager's parameters for the named port are copied if the port
				// is known, and the connector stays null if it is not.
				if (deviceDescriptor.ConnectorTcp == null)
					if (deviceDescriptor.PortSettings == null)
					{
						if (_clientManager.ConnParams.ContainsKey(deviceDescriptor.Port))
							connectorParams = new ConnectorParamsSerialPort(_clientManager.ConnParams[deviceDescriptor.Port]);
					}
					else
					{
						connectorParams = new ConnectorParamsSerialPort(deviceDescriptor.PortSettings);
					}
				else
				{
					connectorParams = deviceDescriptor.ConnectorTcp;
				}

				Device device = new Device(schema, deviceDescriptor.Adr, _clientManager.CommandSender, deviceDescriptor.Name,
					connectorParams);

				try
				{
					// A device whose UI config fails to load is still added, with its default
					// values and a message, so the next save keeps it in the project.
					device.UiConfig.LoadConfig(deviceDescriptor.UiConfigContent);
				}
				catch
				{
					System.Windows.MessageBox.Show("Не удалось загрузить конфигурацию устройства: " + deviceDescriptor.Name + " При загрузке проекта");
				}

				device.ExecOnLoadUserMethod();

				// Only devices saved as connectable are probed, which contacts the server during
				// loading.
				if (deviceDescriptor.IsCanConnect)
					_clientManager.ReconnectToDev(device);

				_clientManager.Devices.AddDevice(device);
			}
		}

		/// <summary>
		/// Returns the first schema with the descriptor's model name whose codes are empty, or that
		/// shares at least one model code and one modification code with the descriptor; otherwise
		/// null. For example, descriptor model codes 5 and 7 match a schema listing 7.
		/// </summary>
		private DeviceSchema FindSchema(DeviceProjDescriptor deviceProj)
		{
			foreach (var schema in _clientManager.Schemas.SchemasByModel)
			{
				if (schema.Value.Model != deviceProj.SchemaName)
					continue;

				// A schema without any codes accepts every descriptor that carries its model name.
				if (schema.Value.ModelCodes.Count == 0 && schema.Value.ModificationCodes.Count == 0)
					return schema.Value;

				bool codeFound = false;
				foreach (int code in deviceProj.ModelCodes)
				{
					foreach (int ourCode in schema.Value.ModelCodes)
					{
						if (ourCode == code)
						{
							codeFound = true;
							break;
						}
					}

					if (codeFound)
						break;
				}

				if (!codeFound)
					continue;

				bool modificationFound = false;

				foreach (int modificationCode in deviceProj.ModificationCodes)
				{
					foreach (int ourModifiactionCode in schema.Value.ModificationCodes)
					{
						if (ourModifiactionCode == modificationCode)
						{
							modificationFound = true;
							break;
						}
					}

					if (modificationFound)
						break;
				}

				if (!modificationFound)
					continue;

				// работает только если у одной модели уникальный набор модификаций
				return schema.Value;
			}

			return null;
		}
	}
}
