namespace Codec
{
    public static class ByteArrayHelpers
    {
        // The low byte of the sum of the first size bytes of buf.
        public static byte checksum(byte[] buf, int size)
        {
            int sum = 0;
            for (int i = 0; i < size; i++)
            {
                sum += buf[i];
            }

            return (byte) (sum & 0xFF);
        }
    }
}
