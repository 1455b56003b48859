/*
 * Contract for a channel scan driven by string parameters, with methods to start, poll status and
 * completion, stop, and pre-save.
 */
using System.Data.Common;
using System.Collections.Generic;

namespace NUtility {
	public interface IChannelScanner {
		List<ScannerParameter> GetScanParameters();
		bool StartScan(Dictionary<string, string> parameters, out string reason);
		List<Channel> GetScanStatus(out string status);
		bool ScanComplete();
		void StopScan();
		void PreSave();

	}
}
