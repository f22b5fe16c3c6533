/*
 * Passes CalTest measurement status to the host over the RPC support link. Whole-operation results
 * become host status codes, and each condition result goes both to the open logging record with
 * its limits and to text logging at critical verbosity.
 */
using Agilent.CalTest.ModuleCommon;
using System.Collections.Generic;
using Agilent.Apa.MfgTools.MfgUtils;

namespace RpcCalTestHarness.Services {
	/// <summary>
	/// Service for updating the status of a cal.
	/// This is the measurement status and not the GPIB status.  SCPI Status can
	/// be taken care of by SCPISessionService
	/// </summary>
	public class RpcStatusService:StatusService {
		public override void UpdateCalTestStatus(object operation, CalTestStatusEnum status) {
			// Only Aborted and Failed get their own codes; every other status value is reported to
			// the host as Passed.
			if (status == CalTestStatusEnum.Aborted)
				HostCalTestRpcDispatch.g_testSupportRpc.ReportStatus((int)HostCalTestRpcDispatch.OperationStatus.Aborted);
			else if (status == CalTestStatusEnum.Failed)
				HostCalTestRpcDispatch.g_testSupportRpc.ReportStatus((int)HostCalTestRpcDispatch.OperationStatus.Failed);
			else
				HostCalTestRpcDispatch.g_testSupportRpc.ReportStatus((int)HostCalTestRpcDispatch.OperationStatus.Passed);
		}

		/// <summary>
		/// Limits arrive upper-then-lower but are passed on lower-then-upper. The cast throws
		/// unless Logger is an RpcLoggingService, and the record write is skipped while no record
		/// is open.
		/// </summary>
		public override void UpdateConditionStatus(object operation, string condition, double datum, double upperLimit, double lowerLimit, CalTestStatusEnum result) {
			((RpcLoggingService)base.Logger).WriteRecordWithLimits(condition, datum, lowerLimit, upperLimit);
			Dictionary<string, ConditionStruct> conditions = new Dictionary<string, ConditionStruct>();
			// The condition text is stored under the single key "Condition" with an empty second
			// value.
			conditions.Add("Condition", new ConditionStruct(condition, ""));
			ResultStruct resultStruct = new ResultStruct(conditions, lowerLimit, upperLimit, datum, "", result);
			string recordString = ((StatusService)this).GenerateRecordString(resultStruct);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Critical, recordString);
		}

	}
}
