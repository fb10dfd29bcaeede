using System;

namespace Act.Devices.Conduit.Records
{
	/// <summary>
	/// An item of the product list.
	/// </summary>
	[Serializable]
	public class ProductRecord : ActBaseRecord
	{
	}
}
