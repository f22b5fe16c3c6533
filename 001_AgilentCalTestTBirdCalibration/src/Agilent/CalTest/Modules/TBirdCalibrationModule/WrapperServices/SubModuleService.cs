/*
 * Resolves sub-module requests to concrete drivers for the DUT, power sensor and spectrum
 * analyzer. It asks the base service first. Only when that returns null does it open the named
 * device as IDirectIO and wrap it according to the requested type. The resulting driver is
 * recorded under its module name in mDriverDictionary.
 */
using System;
using System.ComponentModel;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.MeasurementDrivers;

namespace Agilent.CalTest.Modules.TBirdCalibrationModule.WrapperServices
{
	[DesignerCategory("Code")]
	public class SubModuleService : Agilent.CalTest.Common.Services.SubModuleService
	{
		public SubModuleService(IEquipmentService eqService)
			: base(eqService)
		{
		}

		/// <summary>
		/// override the GetSubmodule method to return our driver types rather than the Dut Drivers interface types
		/// </summary>
		public override object GetSubmodule(object requestor, String moduleName, Type type, bool throwException)
		{
			// Passes false to the base lookup so a miss can fall through to building a driver
			// here.
			object retObj = base.GetSubmodule(requestor, moduleName, false);
			IDirectIO device;
			// Built up front so there is something to throw if nothing matches, e.g. "could not
			// find a match for DUT of type TBirdDutBase"; a caught exception replaces it.
			Exception noDriversFoundException = new Exception(String.Format("SubModuleService could not find a match for {0} of type {1}", moduleName, type.Name));

			if (retObj == null)
			{
				try
				{
					// True when the requested type is TBirdDutDriver or one of its base types or
					// interfaces, so a request for object also lands here.
					if (type.IsAssignableFrom(typeof(TBirdDutDriver)))
					{
						if (retObj == null)
						{
							device = (IDirectIO)mEquipmentService.GetDevice(moduleName, typeof(IDirectIO));
							// If no device is found, retObj stays null and the throwException rule
							// below decides the outcome.
							if (device != null)
							{
								retObj = new RpcDrivers.RpcTBirdDutDriver(device);
							}
						}
					}
					else
					{
						device = (IDirectIO)mEquipmentService.GetDevice(moduleName, typeof(IDirectIO));

						// Checks run in order, so a type that both power sensor and spectrum
						// analyzer could satisfy, such as object, gets a power sensor.
						if (type.IsAssignableFrom(typeof(Agilent.Etms.MeasurementDrivers.Interfaces.IPowerSensor)))
						{
							retObj = new PowerSensorWithEPM(device);

							// Without a configuration service, the channel property is left at
							// whatever the driver sets by default.
							if (ConfigurationService != null)
							{
								// Flag names are "<module> Channel"; "B" or "2" (any case) picks
								// channel B, every other value or no flag picks channel A.
								string channel = (ConfigurationService.GetFlag(moduleName + " Channel") ?? "").ToUpper();
								switch (channel)
								{
									case "B":
									case "2":
										((PowerSensorWithEPM)retObj).Channel = PwrMtrChannel.ChannelB;
										break;
									default:
										((PowerSensorWithEPM)retObj).Channel = PwrMtrChannel.ChannelA;
										break;
								}
							}
						}
						else if (type.IsAssignableFrom(typeof(Agilent.Etms.MeasurementDrivers.Interfaces.ISpectrumAnalyzer)))
						{
							retObj = new XsaSpectrumAnalyzer(device);
						}
						else if (type.IsAssignableFrom(typeof(XsaSpectrumAnalyzer)))
						{
							retObj = new XsaSpectrumAnalyzer(device);
						}
					}

					// Only a driver that was actually built is recorded; a type that matches no
					// branch leaves retObj null.
					if (retObj != null)
					{
						mDriverDictionary.Add(moduleName, retObj);
					}
				}
				catch (Exception e)
				{
					// The driver error, not the generic "no match" message, is what gets thrown
					// when throwException is true.
					noDriversFoundException = e;
				}

			}
			//Throw an exception if requested
			if (retObj == null && throwException == true) throw noDriversFoundException;

			return retObj;
		}
	}
}
