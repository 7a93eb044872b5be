using System;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Domain {
	/// <summary>
	/// Represents the saved progress of the plugin-driven initial sync (Square -&gt; nopCommerce import or nopCommerce -&gt; Square export).
	/// Persisted in the existing SquarePOSSync state table so the background process can resume
	/// safely after restarts or worker failures.
	/// </summary>
	public class SquareInitialSyncState {
		public InitialSyncStatus InitialSyncStatus { get; set; }
		public bool InitialSyncIsExport { get; set; }
		public DateTime? InitialSyncStartedUtc { get; set; }
		public DateTime? InitialSyncFinishedUtc { get; set; }

		/// <summary>
		/// Square catalog list pagination cursor of the import, from the prior batch.
		/// </summary>
		public string InitialSyncCursor { get; set; }

		/// <summary>
		/// Highest nopCommerce product id processed by the export batches; the next batch resumes after it.
		/// </summary>
		public int InitialSyncLastProductId { get; set; }
		public int InitialSyncProcessed { get; set; }
		public int InitialSyncCreated { get; set; }
		public int InitialSyncLinked { get; set; }
		public int InitialSyncSkipped { get; set; }
		public string InitialSyncMessage { get; set; }
		public int InitialSyncRetries { get; set; }
	}
}
