// Stand-in for the multimeter (or the other instrument) behind a session of the visa32
// stand-in. It answers the SCPI and IEEE 488.2 commands that VisaExample sends, as it sends
// them, and measures the DC voltage that bus.txt gives for its input, at once, with no real
// delay. Any other command queues -113,"Undefined header".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

public class Multimeter
{
	// The replies waiting to be read, as bytes, since a block of readings is binary.
	public Queue<byte> Output = new Queue<byte>();
	private float input;
	private string identity;
	private int eventRegister = 0;
	private int eventEnable = 0;
	private int serviceEnable = 0;
	private Queue<string> errors = new Queue<string>();
	private List<float> readings = new List<float>();
	private double delay;
	private int count;
	private string format;
	private string border;
	private bool initiated;

	public Multimeter(float input, string identity)
	{
		this.input = input;
		this.identity = identity;
		Reset();
	}

	// Bit 5 is set while an enabled event bit is set, bit 6 while an enabled status bit is.
	public short StatusByte
	{
		get
		{
			int stb = ((eventRegister & eventEnable) != 0) ? 32 : 0;
			if ((stb & serviceEnable) != 0) stb |= 64;
			return (short)stb;
		}
	}

	public void Write(string text)
	{
		foreach (string line in text.Split('\n'))
		{
			string command = line.Trim();
			if (command == "") continue;
			int space = command.IndexOf(' ');
			string value = (space < 0) ? "" : command.Substring(space + 1).Trim().ToUpper();
			if (space >= 0) command = command.Substring(0, space);
			switch (command.ToUpper())
			{
				case "*RST": Reset(); break;
				case "*CLS": eventRegister = 0; errors.Clear(); break;
				case "*ESE": eventEnable = Convert.ToInt32(value); break;
				case "*SRE": serviceEnable = Convert.ToInt32(value); break;
				// Every operation is complete by the time the next command is read.
				case "*OPC": eventRegister |= 1; break;
				case "*OPC?": Reply("1"); break;
				case "*IDN?": Reply(identity); break;
				case "*TRG":
					if (initiated)
						for (int i = 0; i < count; i++) readings.Add(input);
					initiated = false;
					break;
				case "*ESR?": Reply(eventRegister.ToString()); eventRegister = 0; break;
				case "CONFIGURE:VOLTAGE:DC": break;
				case "TRIGGER:SOURCE": break;
				case "TRIGGER:DELAY": delay = Convert.ToDouble(value, CultureInfo.InvariantCulture); break;
				case "TRIGGER:DELAY?": Reply(delay.ToString(CultureInfo.InvariantCulture)); break;
				case "SAMPLE:COUNT": count = Convert.ToInt32(value); break;
				case "SAMPLE:COUNT?": Reply(count.ToString()); break;
				case "INITIATE": readings.Clear(); initiated = true; break;
				case "DATA:POINTS?": Reply(readings.Count.ToString()); break;
				case "DATA:REMOVE?": Remove(Convert.ToInt32(value)); break;
				case "FORMAT:DATA": format = value; break;
				case "FORMAT:BORDER": border = value; break;
				case "SYSTEM:ERROR?": Reply((errors.Count > 0) ? errors.Dequeue() : "+0,\"No error\""); break;
				default: errors.Enqueue("-113,\"Undefined header\""); break;
			}
		}
	}

	private void Reset()
	{
		delay = 0;
		count = 1;
		format = "ASCII";
		border = "NORMAL";
		initiated = false;
		readings.Clear();
	}

	// Sends the oldest readings, at most n, in the set format, and deletes them.
	private void Remove(int n)
	{
		List<float> taken = readings.GetRange(0, Math.Min(n, readings.Count));
		readings.RemoveRange(0, taken.Count);
		if (format != "REAL,32")
		{
			Reply(string.Join(",", taken.ConvertAll(r => r.ToString(CultureInfo.InvariantCulture)).ToArray()));
			return;
		}
		List<byte> block = new List<byte>();
		foreach (float r in taken)
		{
			byte[] bytes = BitConverter.GetBytes(r);
			// NORMal is big-endian, SWAPped little-endian.
			if (BitConverter.IsLittleEndian == (border == "NORMAL")) Array.Reverse(bytes);
			block.AddRange(bytes);
		}
		string length = block.Count.ToString();
		Send(Encoding.ASCII.GetBytes("#" + length.Length + length));
		Send(block.ToArray());
		Reply("");
	}

	private void Reply(string text)
	{
		Send(Encoding.ASCII.GetBytes(text + "\n"));
	}

	private void Send(byte[] data)
	{
		foreach (byte b in data) Output.Enqueue(b);
	}
}
