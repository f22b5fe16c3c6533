using System;
using System.Collections.Generic;
using Agilent.CalTest.ModuleCommon;

namespace RpcCalTestHarness.Services {
	/// <summary>
	/// A service for getting at instruments.
	/// </summary>
	/// <remarks>
	/// The Equipment Service is used to request access to library instrumentation.
	/// It is your responsibility to make sure you do not access resources concurrently
	/// since the framework in no way regulates access.
	/// </remarks>
	public class RpcEquipmentService:EquipmentService, IDisposable {
		/// <summary>
		/// Direct IO devices are looked up here by name; the property setter can replace the whole
		/// dictionary.
		/// </summary>
		private Dictionary<string, RpcDrivers.RpcDirectIO> mDirectIODevices = new Dictionary<string, RpcDrivers.RpcDirectIO>();
		/// <summary>
		/// Cache of devices already handed out by GetDevice; a name found here is returned without
		/// checking the requested type again.
		/// </summary>
		private Dictionary<string, object> mDevices = new Dictionary<string, object>();

		#region IEquipmentService Members
		#region IEquipmentService Members

		/// <summary>
		/// Gets a Direct IO device of the specified type.
		/// </summary>
		/// <remarks>
		/// Should Return Null if the requested device can't be found.
		/// </remarks>
		/// <param name="deviceName">The name of the device.</param>
		/// <returns>
		/// A direct IO device object or null.
		/// </returns>
		public override object GetDirectIODevice(string deviceName) {
			RpcDrivers.RpcDirectIO device = null;
			// TryGetValue leaves device null when the name is absent, so an unknown name returns
			// null instead of throwing.
			DirectIODevices.TryGetValue(deviceName, out device);
			return device;
		}

		/// <summary>
		/// Gets the Direct IO Devices.
		/// </summary>
		/// <value>The device objects as a dictionary.   The key is the name and the value is the object</value>
		public Dictionary<string, RpcDrivers.RpcDirectIO> DirectIODevices {
			get { return mDirectIODevices; }
			set { mDirectIODevices = value; }
		}

		/// <summary>
		/// Gets a device with the specified name and type.
		/// </summary>
		/// <remarks>This function should return null if there is no
		/// device with the specified name and type.</remarks>
		/// <param name="deviceName">The name of the device.</param>
		/// <param name="deviceType">The type of the device</param>
		/// <returns>
		/// An object representing the device.
		/// </returns>
		public override object GetDevice(string deviceName, Type deviceType) {
			// Stays null unless a cached entry or a matching Direct IO device is found; null
			// results are never cached, so a later call can still find a device added afterwards.
			object device = null;
			//Does this device exist
			bool exists = mDevices.TryGetValue(deviceName, out device);
			if (!exists) {
				//Look in the direct IO Collection

				RpcDrivers.RpcDirectIO rpcDirectIODevice = null;
				// This reads the field, not the DirectIODevices property, but both refer to the
				// same dictionary.
				exists = mDirectIODevices.TryGetValue(deviceName, out rpcDirectIODevice);
				//Check to see if its not found
				if (!exists) { 
					
				}
				else {
					//Check to see if it's asking for a DirectIO device
					if (deviceType.IsAssignableFrom(typeof(Agilent.Etms.Drivers.Interfaces.IDirectIO))) {
						//Replace device with DirectIO device
						device = rpcDirectIODevice;
					}
				}

				//If still not found, its not there
				if (device == null)
				{

				}
				else {
					//It was found, so cache the result
					mDevices.Add(deviceName, device);
				}
			}
			// A cached name returns its device for any deviceType, even one that would not have
			// matched on the first lookup.
			return device;
		}
		#endregion
		#endregion
	}
}
