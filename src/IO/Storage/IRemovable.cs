/*
 * Declares mountable, disposable storage that has an identifier.
 */
using System;

namespace RENVABEX.IO.Storage {
	public interface IRemovable : IDisposable {
		uint Id { get; }
        bool Mounted { get; }

		void Mount();
		void Unmount();
        void ForceInitialization();
	}
}
