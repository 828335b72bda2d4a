/*
 * Event data that pairs a request with its response. Whichever one the chosen constructor does not
 * take stays null, and LocalExecutionResult is set only by assignment.
 */
using System;

namespace CytaTro.Server.DraroTec
{
	public class DraroTecEventArgs : EventArgs
	{
		public DraroTecRequest Request { get; set; }
		public DraroTecResponse Response { get; set; }       
		public string LocalExecutionResult { get; set; }

		public DraroTecEventArgs(DraroTecRequest request)
		{
			Request = request;
		}
		
		public DraroTecEventArgs(DraroTecResponse response)
		{
			Response = response;
		}
		
		public DraroTecEventArgs(DraroTecRequest request, DraroTecResponse response)
		{
			Request = request;
			Response = response;
		}
	}
}
