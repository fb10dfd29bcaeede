// Stand-in for the maker's serial-number decryption, which is not part of this project.
// It never accepts a serial number: IsValid is always false, so the install date is always stamped.
namespace Decrypt
{
	public class Decryptor
	{
		public Decryptor(string serialNumber)
		{
		}

		public bool IsValid
		{
			get { return false; }
		}
	}
}
