using System;
using Microsoft.SPOT;

namespace RENVABEX.Premium.Net{ 

    internal class RS9110HelperEventArgs : Microsoft.SPOT.EventArgs
	{
		public RS9110EventType eventType;
		public uint status;

		public RS9110HelperEventArgs(RS9110EventType eventType)
		{
			this.eventType = eventType;
            status = 0;
		}
	} // class RS9110HelperEventArgs

    
}
