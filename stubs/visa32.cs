// Stand-in for the VISA library and its C# wrapper, which these machines lack. It holds only
// the members that VisaExample calls. The instruments on its bus are listed in bus.txt beside
// the program, one a line: resource string, DC voltage at the input, *IDN? reply. Each is a
// Multimeter stand-in; text written to a session goes to it, and its replies are read back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

public class VisaConstants
{
	public const int VI_SUCCESS = 0;
	public const int VI_ATTR_TMO_VALUE = 0x3FFF001A;
}

public class visa32
{
	const int VI_ERROR_INV_OBJECT = unchecked((int)0xBFFF000E);
	const int VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011);
	const int VI_ERROR_TMO = unchecked((int)0xBFFF0015);
	const int VI_ERROR_INV_FMT = unchecked((int)0xBFFF002C);

	// The instruments by resource string, and the open sessions; a resource manager session
	// has no instrument.
	static Dictionary<string, Multimeter> bus;
	static Dictionary<int, Multimeter> sessions = new Dictionary<int, Multimeter>();
	static int lastSession = 0;

	public static int viOpenDefaultRM(out int sesn)
	{
		sesn = ++lastSession;
		sessions[sesn] = null;
		return VisaConstants.VI_SUCCESS;
	}

	public static int viOpen(int sesn, string viDesc, int mode, int timeout, out int vi)
	{
		Multimeter meter;
		vi = 0;
		if (bus == null)
		{
			bus = new Dictionary<string, Multimeter>(StringComparer.OrdinalIgnoreCase);
			foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bus.txt")))
			{
				string[] fields = line.Split(new char[] {' '}, 3);
				bus[fields[0]] = new Multimeter(Convert.ToSingle(fields[1], CultureInfo.InvariantCulture), fields[2]);
			}
		}
		if (!bus.TryGetValue(viDesc, out meter)) return VI_ERROR_RSRC_NFOUND;
		vi = ++lastSession;
		sessions[vi] = meter;
		return VisaConstants.VI_SUCCESS;
	}

	public static int viClose(int vi)
	{
		return sessions.Remove(vi) ? VisaConstants.VI_SUCCESS : VI_ERROR_INV_OBJECT;
	}

	public static int viPrintf(int vi, string writeFmt)
	{
		Multimeter meter = Instrument(vi);
		if (meter == null) return VI_ERROR_INV_OBJECT;
		meter.Write(writeFmt);
		return VisaConstants.VI_SUCCESS;
	}

	// "%Nt": the next reply, up to and including its newline, at most N characters.
	public static int viScanf(int vi, string readFmt, StringBuilder arg)
	{
		Multimeter meter = Instrument(vi);
		if (meter == null) return VI_ERROR_INV_OBJECT;
		// The stand-in answers at once, so a reply that is not there never comes.
		if (meter.Output.Count == 0) return VI_ERROR_TMO;
		int max = Convert.ToInt32(readFmt.Trim('%', 't'));
		arg.Length = 0;
		while (meter.Output.Count > 0 && arg.Length < max)
		{
			arg.Append((char)meter.Output.Dequeue());
			if (arg[arg.Length-1] == '\n') break;
		}
		return VisaConstants.VI_SUCCESS;
	}

	// "%Nzb": one definite-length block (#, digit count, length, bytes) of big-endian 32-bit
	// floats, at most N of them; what follows the block stays for the next read.
	public static int viScanf(int vi, string readFmt, float[] arg)
	{
		Multimeter meter = Instrument(vi);
		if (meter == null) return VI_ERROR_INV_OBJECT;
		if (meter.Output.Count == 0) return VI_ERROR_TMO;
		if (meter.Output.Peek() != '#') return VI_ERROR_INV_FMT;
		meter.Output.Dequeue();
		string length = "";
		for (int digits = meter.Output.Dequeue() - '0'; digits > 0; digits--)
			length += (char)meter.Output.Dequeue();
		byte[] data = new byte[Convert.ToInt32(length)];
		for (int i = 0; i < data.Length; i++)
			data[i] = meter.Output.Dequeue();
		int count = Convert.ToInt32(readFmt.Trim('%', 'z', 'b'));
		for (int i = 0; i < count && i < arg.Length && i < data.Length / 4; i++)
		{
			if (BitConverter.IsLittleEndian) Array.Reverse(data, 4*i, 4);
			arg[i] = BitConverter.ToSingle(data, 4*i);
		}
		return VisaConstants.VI_SUCCESS;
	}

	public static int viReadSTB(int vi, ref short status)
	{
		Multimeter meter = Instrument(vi);
		if (meter == null) return VI_ERROR_INV_OBJECT;
		status = meter.StatusByte;
		return VisaConstants.VI_SUCCESS;
	}

	// Replies never wait, so the timeout is only accepted.
	public static int viSetAttribute(int vi, int attrName, int attrValue)
	{
		return Instrument(vi) == null ? VI_ERROR_INV_OBJECT : VisaConstants.VI_SUCCESS;
	}

	static Multimeter Instrument(int vi)
	{
		Multimeter meter;
		sessions.TryGetValue(vi, out meter);
		return meter;
	}
}
