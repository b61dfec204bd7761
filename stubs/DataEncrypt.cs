// Stand-in: the cipher that hides the logic assemblies is not written, so the data stays as it is.
public class DataEncrypt
{
    public void DecryptHashTableData(ref byte[] data, uint seed)
    {
    }
}
