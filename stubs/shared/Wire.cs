// Stand-in code shared by stubs/frpc and stubs/vps: the line framing of their own tunnel protocol
// (not the real frp protocol) and the byte pipe between two streams.
using System.IO;
using System.Text;
using System.Threading.Tasks;

static class Wire
{
    // Reads one '\n'-terminated line byte by byte, so no payload after it is buffered away.
    public static string ReadLine(Stream stream)
    {
        var line = new MemoryStream();
        var one = new byte[1];
        while (stream.Read(one, 0, 1) == 1)
        {
            if (one[0] == (byte)'\n') return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
            if (line.Length > 64 * 1024) return null;
            line.WriteByte(one[0]);
        }
        return null;
    }

    public static void WriteLine(Stream stream, string line)
    {
        var bytes = Encoding.UTF8.GetBytes(line + "\n");
        lock (stream) { stream.Write(bytes, 0, bytes.Length); stream.Flush(); }
    }

    // Copies both ways until either side ends, then closes both.
    public static async Task Pipe(Stream one, Stream two)
    {
        try { await Task.WhenAny(one.CopyToAsync(two), two.CopyToAsync(one)); }
        catch (IOException) { }
        finally { one.Dispose(); two.Dispose(); }
    }
}
