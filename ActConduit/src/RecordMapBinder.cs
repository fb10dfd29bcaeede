using System;

namespace ActConduit
{
	/// <summary>
	/// Provides a binding to the record maps.
	/// This is not really binding, more of a binding to a version.
	/// </summary>
	internal sealed class RecordMapBinder : System.Runtime.Serialization.SerializationBinder
	{
		/// <SUMMARY>
		/// RecordMapBinder constructor
		/// </SUMMARY>
		public RecordMapBinder() : base()
		{
		}
		/// <summary>
		/// By obtaining the current assembly name(Since we are building this with-in the conduit)<br></br>
		/// <br></br>
		/// We are able to retrieve the record maps when deserializing the map, this is used for backward<br></br>
		/// compatibility.
		/// </summary>
		/// <SUMMARY>
		/// Provides the binding for the serialized object.
		/// The return object will be used to deserialize the object.
		/// Basically it is the bridge of backward and forward compatibility.
		/// </SUMMARY>
		/// <RETURNS>
		/// TYPE:System.Type
		/// Unknown
		/// </RETURNS>
		/// <PARAM name="typeName"></PARAM>
		/// TYPE:System.String
		/// Type name
		/// <PARAM name="assemblyName"></PARAM>
		/// TYPE:System.String
		/// Assembly name
		public override Type BindToType(string assemblyName, string typeName)
		{
			Type objTypeToDeserialize = null;
			try
			{
				// We need to get the executing assembly, this conduit builds all the records.
				string currentAssemblyName = System.Reflection.Assembly.GetExecutingAssembly().FullName;
				// Records serialized by the legacy record assemblies are mapped onto the current record types.
				if (assemblyName.StartsWith("ActRecordsLink") || assemblyName.StartsWith("ActRecordsPPC"))
				{
					// This is the full name of the executing assembly, version included, so legacy
					// records bind to whichever build is running.
					assemblyName = currentAssemblyName;
					// The substring keeps the leading dot, so "X.ContactRecord" becomes
					// "Act.Devices.Conduit.Records.ContactRecord". A name with no dot makes
					// LastIndexOf return -1, and Substring throws.
					typeName = "Act.Devices.Conduit.Records" + typeName.Substring(typeName.LastIndexOf("."));
				}
				// Names without a legacy prefix pass through unchanged. Type.GetType returns null
				// when the type cannot be resolved.
				objTypeToDeserialize = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
			}
			catch (System.Exception exc)
			{
				throw exc;
			}
			return objTypeToDeserialize;
		}
	}
}
