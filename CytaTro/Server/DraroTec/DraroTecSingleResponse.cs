using System;
using System.Collections.Generic;
using CytaTro.Utils;

namespace CytaTro.Server.DraroTec
{
	/// <summary>
	/// contains server specific logic
	/// </summary>
	public class DraroTecSingleResponse : object
	{
		private const string SERVER_VERSION = "ServerVersion";

		#region Public Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="DraroTecSingleResponse"/> class.
		/// </summary>
        public DraroTecSingleResponse() : this(Guid.Empty)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DraroTecSingleResponse"/> class.
		/// </summary>
		/// <param name="requestID">The request ID.</param>
        public DraroTecSingleResponse(Guid requestID)
		{
			RequestID = requestID;
			ResponseState = ResponseStates.State_Uninitialized;
			ResponseErrorInfo = null;

			ResponseWarningsList = new List<string>();
		}
		#endregion

		#region XML Convert

		/// <summary>
		/// Builds a DraroTecSingleResponse from a given XML
		/// </summary>
		/// <param name="xml"></param>
		/// <returns></returns>
		public static DraroTecSingleResponse FromXml(string xml)
	    {
            var response = SharedUtils.Deserialize<DraroTecSingleResponse>(xml);
			// Only this single response's data needs fixing after deserialization.
			response.ResponseData?.FixReferences();

			return response;
	    }

		/// <summary>
		/// Returns a XML version of the objec
		/// </summary>
		/// <returns></returns>
        public string ToXml()
	    {
            return SharedUtils.Serialize(this);
	    }
		#endregion


		#region Public Properties

		/// <summary>
		/// Gets or sets the request ID.
		/// </summary>
		/// <value>
		/// The request ID.
		/// </value>
        public Guid RequestID { get; set; }

		/// <summary>
		/// Gets or sets the response state.
		/// </summary>
		/// <value>
		/// The response state.
		/// </value>
        public ResponseStates ResponseState { get; set; }

		/// <summary>
		/// Gets or sets the response error info.
		/// </summary>
		/// <value>
		/// The response error info.
		/// </value>
        public SerializableException ResponseErrorInfo { get; set; }

		/// <summary>
		/// Gets or sets the response error text.
		/// </summary>
		/// <value>
		/// The response error text.
		/// </value>
        public string ResponseErrorText { get; set; }

		/// <summary>
		/// Gets or sets the response warnings.
		/// </summary>
		/// <value>
		/// The response warnings.
		/// </value>
        public List<string> ResponseWarningsList { get; set; }

		/// <summary>
		/// Gets or sets the response data.
		/// </summary>
		/// <value>
		/// The response data.
		/// </value>
		public RUDataSet ResponseData { get; set; }
        #endregion
	}
}
