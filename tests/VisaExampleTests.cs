using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The form lives in the test process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VISAExample.Tests
{
	public class VisaExampleTests : IDisposable
	{
		private VisaExample form;
		private List<string> messages = new List<string>();
		private Timer closer = new Timer();

		public VisaExampleTests()
		{
			// Each test starts as a new process would, with no session open.
			VisaExample.connected = false;
			form = new VisaExample();
			form.Show();
			Application.DoEvents();
			// A message box runs its own loop, in which this timer reads its text (kept by Mono in
			// msgbox_text) and closes it.
			closer.Interval = 50;
			closer.Tick += new EventHandler(CloseMessageBox);
			closer.Start();
		}

		public void Dispose()
		{
			closer.Stop();
			form.Dispose();
		}

		/// <summary>
		/// Only a form that has the msgbox_text field counts, so the main form is skipped; at most
		/// one box closes per tick, and a second one waits for the next tick 50 ms later.
		/// </summary>
		private void CloseMessageBox(object sender, EventArgs e)
		{
			foreach (Form open in Application.OpenForms)
			{
				FieldInfo text = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
				if (text == null) continue;
				messages.Add((string)text.GetValue(open));
				open.Close();
				return;
			}
		}

		/// <summary>
		/// The search includes nested controls; if no control has the name, the index throws
		/// instead of returning null.
		/// </summary>
		private T Find<T>(string name) where T : Control
		{
			return (T)form.Controls.Find(name, true)[0];
		}

		private string[] Items()
		{
			return Find<ListBox>("listBox1").Items.Cast<string>().ToArray();
		}

		private static readonly string[] Instructions = {
			"Select the I/O Type, enter instrument address, if needed;",
			"then click on \"Get Readings\". Measurement will take some time" };

		[Fact]
		public void StartListsTheInstructions()
		{
			Assert.True(Find<RadioButton>("GPIBType").Checked);
			Assert.Equal("GPIB0::22", Find<TextBox>("gpibaddr").Text);
			Assert.Equal(Instructions, Items());
		}

		[Fact]
		public void GetReadingsOverGpibTwice()
		{
			for (int run = 0; run < 2; run++)
			{
				form.RunProgram();
				string[] items = Items();
				Assert.Equal("Rdng# \tValue", items[0]);
				for (int i = 1; i <= 10; i++)
					Assert.Equal(i + "\t1.2345", items[i]);
				// Index 0 is the header and 1 to 10 are the readings; the item at index 11 is not
				// checked, and the instructions start at index 12.
				Assert.Equal(Instructions, items.Skip(12));
				Assert.True(Find<Button>("GetReadings").Enabled);
			}
			// An empty list means that no message box opened in either run.
			Assert.Empty(messages);
		}

		[Fact]
		public void ChangingTheIOTypeOpensTheNewAddress()
		{
			form.RunProgram();
			Find<RadioButton>("USBType").Checked = true;
			Find<TextBox>("usbaddr").Text = "usb0::2391::2567::sn000411";
			form.RunProgram();
			Assert.Equal(10, Items().Count(item => item.EndsWith("\t2.5")));
			Find<RadioButton>("LANType").Checked = true;
			Find<TextBox>("lanaddr").Text = "TCPIP0::127.0.0.1";
			form.RunProgram();
			Assert.Equal(10, Items().Count(item => item.EndsWith("\t-0.75")));
			Assert.Empty(messages);
		}

		[Theory]
		[InlineData("GPIB0::3", "Unable to Open port; check address", "GPIB0::22")]
		[InlineData("GPIB0::5", "Incorrect instrument addressed; use the correct address.", "GPIB0::9")]
		public void AWrongAddressStopsTheRun(string address, string message, string addressAfter)
		{
			Find<TextBox>("gpibaddr").Text = address;
			form.RunProgram();
			// Exactly one box must open, with this text, and the instructions must still be listed
			// afterwards.
			Assert.Equal(new string[] { message }, messages);
			Assert.Equal(addressAfter, Find<TextBox>("gpibaddr").Text);
			Assert.Equal(Instructions, Items());
		}
	}
}
