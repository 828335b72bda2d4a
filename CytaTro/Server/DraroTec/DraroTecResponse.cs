using System;
using System.Collections.Generic;

namespace CytaTro.Server.DraroTec
{
	/// <summary>
	/// Parameterless construction leaves RequestID as Guid.Empty; lists and Capabilities start
	/// empty so callers can add without null checks.
	/// </summary>
	public class DraroTecResponse
	{
		#region Public Constructors
		
		/// <summary>
		/// Initializes a new instance of the <see cref="DraroTecResponse"/> class.
		/// </summary>
        public DraroTecResponse() : this(Guid.Empty)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DraroTecResponse"/> class.
		/// </summary>
		/// <param name="requestID">The request ID.</param>
        public DraroTecResponse(Guid requestID)
		{
			RequestID = requestID;
	
			ServiceResponses = new List<DraroTecSingleResponse>();
            ServiceExceptions = new List<DraroTecSingleResponse>();
			ResponseWarningsList = new List<string>();

			Capabilities = new HashSet<string>();
		}
		#endregion

		#region XML Convert

		/// <summary>
		/// Builds a DraroTecResponse from a given XML
		/// </summary>
		/// <param name="xml"></param>
		/// <returns></returns>
        public static DraroTecResponse FromXml(string xml)
	    {
            // Each deserialized data set needs FixReferences before use; entries without data are
            // skipped.
            var response = SharedUtils.Deserialize<DraroTecResponse>(xml);
	        foreach (var single in response.ServiceResponses)
	        {
				single.ResponseData?.FixReferences();
	        }

            // Exception entries are fixed the same way as normal responses.
            foreach (var single in response.ServiceExceptions)
	        {
				single.ResponseData?.FixReferences();
	        }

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
		/// Gets or sets the request this response belongs to.
		/// </summary>
		public DraroTecRequest Request { get; set; }

		/// <summary>
		/// Gets or sets each server response.
		/// </summary>
		/// <value>
		/// The server response  can contain multiple server responeses
		/// </value>
		public List<DraroTecSingleResponse> ServiceResponses { get; set; }

        /// <summary>
        /// Gets or sets each server response.
        /// </summary>
        /// <value>
        /// The server response  can contain multiple server responeses
        /// </value>
        public List<DraroTecSingleResponse> ServiceExceptions { get; set; }

		/// <summary>
		/// Gets or sets the response warnings.
		/// </summary>
		/// <value>
		/// The response warnings.
		/// </value>
		public List<string> ResponseWarningsList { get; set; }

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
	    /// Capability names the server reports; read by DocStoreEventArgs.SupportsCapability.
	    /// </summary>
	    public System.Collections.Generic.HashSet<string> Capabilities { get; set; }

        /// <summary>
	    /// Gets or sets the server's version.
	    /// </summary>
	    /// <value>
	    /// The version of the server.
	    /// </value>
        public string ServerVersion { get; set; }

		/// <summary>
		/// Gets or sets the response's expiration.
		/// </summary>
		/// <value>
		/// The Gets or sets the response's expiration.
		/// </value>
		public DateTime? Expiration { get; set; }

		/// <summary>
		/// Version of this specific message contract between client and server, which allows backwards compatibility. Newer server assemblies support backwards compatibility, but not forwards compatibility. Default value is 1.
		/// </summary>
		public int ContractVersion { get; set; }

		#endregion
	}
}
