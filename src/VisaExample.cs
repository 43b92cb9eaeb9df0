/*
 * A Windows Forms program that opens a VISA session to a 34410A or 34411A meter over GPIB, USB or
 * LAN and takes ten DC voltage readings on a bus trigger. "Get Readings" runs OpenPort only when
 * no session is open, then Setup, then Readings. Setup resets the meter, sets its status registers
 * and computes TotTime; Readings triggers, waits for completion and lists the binary block. All
 * I/O passes through SendCmd and GetData, which share the static session vi and the last status in
 * errorStatus. Any I/O error or exception shows a message and ends the process.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;

namespace VISAExample
{
	public class VisaExample : System.Windows.Forms.Form
	{
		public static string ReturnedData;
		public static string addr;
		/// <summary>
		/// Zero means the resource manager is not open yet; OpenPort tests it to open the manager
		/// only once.
		/// </summary>
		public static int videfaultRM=0;
		/// <summary>
		/// Instrument session used by every VISA call; it is only valid while connected is true.
		/// </summary>
		public static int vi = 0;
		/// <summary>
		/// Status of the most recent VISA call, overwritten each time.
		/// </summary>
		public static int errorStatus = 0;
		/// <summary>
		/// Estimated measurement time in seconds, set by Setup and shown by Readings.
		/// </summary>
		public static double TotTime; 
		/// <summary>
		/// True only after OpenPort opens a session and the *IDN? check passes; it is cleared
		/// whenever the I/O type changes.
		/// </summary>
		public static bool connected = false;
		private System.Windows.Forms.GroupBox SelectIOType;
		private System.Windows.Forms.RadioButton LANType;
		private System.Windows.Forms.RadioButton USBType;
		private System.Windows.Forms.RadioButton GPIBType;
		private System.Windows.Forms.TextBox gpibaddr;
		private System.Windows.Forms.TextBox usbaddr;
		private System.Windows.Forms.TextBox lanaddr;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Button EndProg;
		internal System.Windows.Forms.Label Label1;
		private System.Windows.Forms.ListBox listBox1;
		private System.Windows.Forms.Button GetReadings;

		// Required designer variable
		private System.ComponentModel.Container components = null;

		public VisaExample()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
        
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.SelectIOType = new System.Windows.Forms.GroupBox();
            this.LANType = new System.Windows.Forms.RadioButton();
            this.USBType = new System.Windows.Forms.RadioButton();
            this.GPIBType = new System.Windows.Forms.RadioButton();
            this.gpibaddr = new System.Windows.Forms.TextBox();
            this.usbaddr = new System.Windows.Forms.TextBox();
            this.lanaddr = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.GetReadings = new System.Windows.Forms.Button();
            this.EndProg = new System.Windows.Forms.Button();
            this.Label1 = new System.Windows.Forms.Label();
            this.listBox1 = new System.Windows.Forms.ListBox();
            this.SelectIOType.SuspendLayout();
            this.SuspendLayout();
            // 
            // SelectIOType
            // 
            this.SelectIOType.Controls.Add(this.LANType);
            this.SelectIOType.Controls.Add(this.USBType);
            this.SelectIOType.Controls.Add(this.GPIBType);
            this.SelectIOType.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SelectIOType.Location = new System.Drawing.Point(8, 24);
            this.SelectIOType.Name = "SelectIOType";
            this.SelectIOType.Size = new System.Drawing.Size(104, 88);
            this.SelectIOType.TabIndex = 1;
            this.SelectIOType.TabStop = false;
            this.SelectIOType.Text = "Select I/O Type";
            // 
            // LANType
            // 
            this.LANType.Location = new System.Drawing.Point(20, 64);
            this.LANType.Name = "LANType";
            this.LANType.Size = new System.Drawing.Size(57, 17);
            this.LANType.TabIndex = 2;
            this.LANType.Text = "LAN";
            this.LANType.CheckedChanged += new System.EventHandler(this.LANType_CheckedChanged);
            // 
            // USBType
            // 
            this.USBType.Location = new System.Drawing.Point(20, 40);
            this.USBType.Name = "USBType";
            this.USBType.Size = new System.Drawing.Size(57, 17);
            this.USBType.TabIndex = 1;
            this.USBType.Text = "USB";
            this.USBType.CheckedChanged += new System.EventHandler(this.USBType_CheckedChanged);
            // 
            // GPIBType
            // 
            this.GPIBType.Checked = true;
            this.GPIBType.Location = new System.Drawing.Point(20, 16);
            this.GPIBType.Name = "GPIBType";
            this.GPIBType.Size = new System.Drawing.Size(64, 17);
            this.GPIBType.TabIndex = 0;
            this.GPIBType.TabStop = true;
            this.GPIBType.Text = "GPIB";
            this.GPIBType.CheckedChanged += new System.EventHandler(this.GPIBType_CheckedChanged);
            // 
            // gpibaddr
            // 
            this.gpibaddr.Location = new System.Drawing.Point(120, 40);
            this.gpibaddr.Name = "gpibaddr";
            this.gpibaddr.Size = new System.Drawing.Size(128, 20);
            this.gpibaddr.TabIndex = 0;
            this.gpibaddr.Text = "GPIB0::22";
            // 
            // usbaddr
            // 
            this.usbaddr.Location = new System.Drawing.Point(120, 64);
            this.usbaddr.Name = "usbaddr";
            this.usbaddr.Size = new System.Drawing.Size(128, 20);
            this.usbaddr.TabIndex = 2;
            this.usbaddr.Text = "USB0::2391::2567::<sn>";
            // 
            // lanaddr
            // 
            this.lanaddr.Location = new System.Drawing.Point(120, 88);
            this.lanaddr.Name = "lanaddr";
            this.lanaddr.Size = new System.Drawing.Size(128, 20);
            this.lanaddr.TabIndex = 3;
            this.lanaddr.Text = "TCPIP0::<IP>";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(256, 40);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(144, 17);
            this.label2.TabIndex = 28;
            this.label2.Text = "22 = default GPIB address";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(256, 64);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(152, 17);
            this.label3.TabIndex = 29;
            this.label3.Text = "<sn> = DMM Serial Number";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(256, 88);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(152, 17);
            this.label4.TabIndex = 30;
            this.label4.Text = "<IP> = DMM IP Address";
            this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // GetReadings
            // 
            this.GetReadings.Location = new System.Drawing.Point(156, 264);
            this.GetReadings.Name = "GetReadings";
            this.GetReadings.Size = new System.Drawing.Size(96, 32);
            this.GetReadings.TabIndex = 12;
            this.GetReadings.Text = "Get Readings";
            this.GetReadings.Click += new System.EventHandler(this.RunProg_Click);
            // 
            // EndProg
            // 
            this.EndProg.Location = new System.Drawing.Point(156, 304);
            this.EndProg.Name = "EndProg";
            this.EndProg.Size = new System.Drawing.Size(96, 32);
            this.EndProg.TabIndex = 13;
            this.EndProg.Text = "Exit";
            this.EndProg.Click += new System.EventHandler(this.EndProg_Click);
            // 
            // Label1
            // 
            this.Label1.Location = new System.Drawing.Point(0, 8);
            this.Label1.Name = "Label1";
            this.Label1.Size = new System.Drawing.Size(401, 16);
            this.Label1.TabIndex = 80;
            this.Label1.Text = "Select the I/O type and enter the appropriate data; then click on \"Get Readings" +
                "\"";
            this.Label1.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            // 
            // listBox1
            // 
            this.listBox1.Location = new System.Drawing.Point(44, 120);
            this.listBox1.Name = "listBox1";
            this.listBox1.SelectionMode = System.Windows.Forms.SelectionMode.None;
            this.listBox1.Size = new System.Drawing.Size(320, 134);
            this.listBox1.TabIndex = 81;
            this.listBox1.TabStop = false;
            // 
            // VisaExample
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(408, 357);
            this.Controls.Add(this.listBox1);
            this.Controls.Add(this.Label1);
            this.Controls.Add(this.EndProg);
            this.Controls.Add(this.GetReadings);
            this.Controls.Add(this.lanaddr);
            this.Controls.Add(this.usbaddr);
            this.Controls.Add(this.gpibaddr);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.SelectIOType);
            this.Name = "VisaExample";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "VisaExample";
            this.Load += new System.EventHandler(this.VisaExample_Load);
            this.SelectIOType.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

		/// <summary>
		/// Windows Forms needs the UI thread to run in a single-threaded apartment.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new VisaExample());
		}

		public void RunProgram()
		{
			try
			{
				// A session from an earlier click is reused; a new one is opened only after a
				// failed open or an I/O type change.
				if (!connected)
					if (!OpenPort()) return;
			
				GetReadings.Enabled=false;
				Setup();
				Readings();
				GetReadings.Enabled=true;
				EndProg.Focus();
			}

			catch (System.Exception exc) 
			{ 
				System.Windows.Forms.MessageBox.Show(exc.Message + "\nin function: RunProgram", "34410A, 34411A Example Program" , MessageBoxButtons.OK, MessageBoxIcon.Error); 
				System.Environment.Exit(0);
			} 
		}
		
		public void Setup()
		{
			try
			{	
				SendCmd("*RST");
				SendCmd("*CLS");
				// *OPC? replies only after the reset completes, so the GetData read blocks until
				// then.
				SendCmd("*OPC?");
				ReturnedData = GetData();  //wait for instrument to finish resetting				
				SendCmd("*ESE 1");         //enable Event status bit used for *OPC
				SendCmd("*SRE 32");        //route ESB summary bit to status byte
				SendCmd("*OPC?");
				ReturnedData = GetData(); // wait for instrument to finish settiung the SRE command

				
				// Configure Meter
				SendCmd("CONFigure:VOLTage:DC 10"); 
				// Configure the trigger system.
				SendCmd("TRIGger:SOURce BUS"); 
				// Set a trigger delay. 
				SendCmd("TRIGger:DELay 1"); 
				// Take 10 samples per trigger. 
				SendCmd("SAMPle:COUNt 10"); 

				// Configure the instrument to wait for a trigger.
				SendCmd("INITiate");

				// Check Trigger delay and sample count to calculate total time
				SendCmd("TRIGger:DELay?");
				// Setup sets the delay to 1 and the count to 10, so TotTime becomes 1 × 10 = 10
				// seconds after the Math.Round below.
				TotTime = Convert.ToDouble(GetData(), System.Globalization.CultureInfo.InvariantCulture);
				SendCmd("SAMPle:COUNt?");
				ReturnedData = GetData();

                TotTime = Math.Round(TotTime * Convert.ToSingle(ReturnedData),2); //seconds
				// Any error queued by the commands above makes Check_Error close both sessions and
				// exit.
				Check_Error("Setup");
			}

			catch (System.Exception exc) 
			{ 
				System.Windows.Forms.MessageBox.Show(exc.Message + "\nin function: Setup", "34410A, 34411A Example Program", MessageBoxButtons.OK, MessageBoxIcon.Error); 
				End_Prog();
			} 
		}

		public void Readings()
		{
			short status;
			int SampleSize;
			int i;
			try
			{	
				//Clear the list box
				listBox1.Items.Clear();
				
				status = 0;
				listBox1.Items.Add("Making measurements; please wait.");
				listBox1.Items.Add("Measurement time is about: " + TotTime.ToString() + " seconds.");
				listBox1.Refresh();

				// Trigger the instrument.
				SendCmd("*TRG");
				// *OPC sets the operation-complete bit in the event status register once the
				// triggered measurement finishes.
				SendCmd("*OPC");

				// With *ESE 1 and *SRE 32 from Setup, completion raises bit 6 (value 64) of the
				// status byte, which GPIB can serial-poll without sending a query.
				if (GPIBType.Checked)
				{
                    do
                    {
                        errorStatus = visa32.viReadSTB(vi, ref status);
                    } while ((status & 64) != 64);
				}
				
				else
				{
					// Other interfaces poll *ESR? until it reads exactly 1, meaning only the
					// operation-complete bit is set; reading *ESR? also clears that register.
					do
					{
                        SendCmd("*ESR?");
					    status=Convert.ToInt16(GetData());
					} while (status!=1);
				}

                
				//if the data has been sucessfully collected, read it.
				SendCmd("DATA:POINTs?");
				// Number of stored readings, which sizes both the array and the scan format.
				SampleSize = Convert.ToInt32(GetData());
				string mask;
				float[] values = new float[SampleSize];
				//set the data format to 32bit, binary
				SendCmd("FORMat:DATA REAL,32");
				SendCmd("FORMat:BORDer NORMal");

				// For 10 readings the mask is "%10zb", reading a binary block of ten 32-bit floats
				// into values.
				mask = "%" + SampleSize.ToString() + "zb";
				SendCmd("DATA:REMove? " + SampleSize);
				errorStatus = visa32.viScanf(vi, mask, values);
				// Consumes what is left of the response after the binary block so the next query
				// reads a fresh reply.
				ReturnedData = GetData();
			
				listBox1.Items.Clear();
				listBox1.Items.Add("Rdng# \tValue");
				// Process results
				for(i=0;i<SampleSize;i++) 
					listBox1.Items.Add((i+1).ToString() + "\t" + values[i].ToString());
					
				// Runs after the values are listed, so any readings are displayed before an error
				// could end the program.
				Check_Error("Readings");
				listBox1.Items.Add("");
				listBox1.Items.Add("Select the I/O Type, enter instrument address, if needed;");
				listBox1.Items.Add("then click on \"Get Readings\". Measurement will take some time");
			} 

			catch (System.Exception exc) 
			{ 
				System.Windows.Forms.MessageBox.Show(exc.Message + "\nin function: Readings", "34410A, 34411A Example Program", MessageBoxButtons.OK, MessageBoxIcon.Error); 
				End_Prog();
			} 
		}

		public bool OpenPort()
		{
			string myaddr = null;
			try
			{
				// Any earlier session is closed before a new one replaces vi.
				if (connected)
					errorStatus = visa32.viClose(vi);

				// Each selected type appends its own suffix; "GPIB0::22" becomes
				// "GPIB0::22::INSTR". Only the LAN text is not upper-cased.
				if (GPIBType.Checked) myaddr = gpibaddr.Text.ToUpper() + "::INSTR";
				if (USBType.Checked) myaddr = usbaddr.Text.ToUpper() + "::0::INSTR";
				if (LANType.Checked) myaddr = lanaddr.Text + "::inst0::INSTR";
			
				// Opened once and reused by every later open, so a reopen or a failed open leaves none behind.
				if (videfaultRM == 0) errorStatus = visa32.viOpenDefaultRM(out videfaultRM);
				errorStatus = visa32.viOpen(videfaultRM, myaddr, 0, 0, out vi);
					
				// Check for opening error
				if (errorStatus < VisaConstants.VI_SUCCESS)
				{
					// After the message the address box for the selected type is reset to its
					// default text.
					System.Windows.Forms.MessageBox.Show("Unable to Open port; check address", "VISAExample", MessageBoxButtons.OK, MessageBoxIcon.Error); 
					if (GPIBType.Checked) 
					{
						gpibaddr.Text = "GPIB0::22";
						gpibaddr.Refresh();
					}
					if (USBType.Checked) 
					{
						usbaddr.Text = "USB0::2391::2567::<sn>";
						usbaddr.Refresh();
					}
					if (LANType.Checked) 
					{
						lanaddr.Text = "TCPIP0::<IP>";
						lanaddr.Refresh();
					}
					connected=false;
					return false;
				}

				// The timeout is set to 2000 ms before *IDN? so that query waits no longer than
				// that.
				errorStatus = visa32.viSetAttribute(vi, VisaConstants.VI_ATTR_TMO_VALUE, 2000);

				// Identify the 34410A or 34411A
				SendCmd("*IDN?");
				string data = GetData();
				// The reply must contain one of the two model strings; otherwise the session is
				// closed and connected stays false.
				if ((data.IndexOf("34410A") < 0) && (data.IndexOf("34411A") < 0)) 
				{
					System.Windows.Forms.MessageBox.Show("Incorrect instrument addressed; use the correct address.", "VISAExample", MessageBoxButtons.OK, MessageBoxIcon.Error); 
					if (GPIBType.Checked) 
					{
						gpibaddr.Text = "GPIB0::9";
						gpibaddr.Refresh();
					}
					if (USBType.Checked) 
					{
						usbaddr.Text = "USB0::2391::1287::<sn>";
						usbaddr.Refresh();
					}
					if (LANType.Checked) 
					{
						lanaddr.Text = "TCPIP0::<IP>";
						lanaddr.Refresh();
					}
					errorStatus = visa32.viClose(vi);
					connected=false;
					return false;
				}
	
				// Change I/O timeout to 2 seconds
				errorStatus = visa32.viSetAttribute(vi, VisaConstants.VI_ATTR_TMO_VALUE, 2000);
				connected=true;
				return true;
			}

			catch (System.Exception exc) 
			{ 
				System.Windows.Forms.MessageBox.Show(exc.Message + "\nin function: OpenPort", "34410A, 34411A Example Program", MessageBoxButtons.OK, MessageBoxIcon.Error); 
				End_Prog();
				return false;
			} 
		}

		public void SendCmd(string SCPICmd)
		{
			try
			{
				// Each command is terminated with a newline; a failing status shows a message and
				// exits through End_Prog.
				errorStatus = visa32.viPrintf(vi, SCPICmd + "\n");
				if (errorStatus < VisaConstants.VI_SUCCESS) 
				{
					System.Windows.Forms.MessageBox.Show("I/O Error!", "VISAExample"); 
					End_Prog();
				}
			}

			catch (System.Exception exc) 
			{ 
				System.Windows.Forms.MessageBox.Show(exc.Message + "\nin function: SendCmd", "VISAExample", MessageBoxButtons.OK, MessageBoxIcon.Error); 
				End_Prog();
			} 

		}

		public string GetData()
		{
			// Holds up to 2048 characters; %2048t reads up to the terminator.
			StringBuilder returnData = new StringBuilder(2048);		
			try
			{
				errorStatus = visa32.viScanf(vi, "%2048t", returnData);
				if (errorStatus < VisaConstants.VI_SUCCESS) 
				{
					System.Windows.Forms.MessageBox.Show("I/O Error!", "VISAExample", MessageBoxButtons.OK, MessageBoxIcon.Error); 
					End_Prog();
					return null;
				}	
				// Drops the last character, the terminator. An empty reply makes Remove throw,
				// which the catch turns into a message and exit.
				return (returnData.ToString().Remove(returnData.ToString().Length-1, 1));
			}

			catch (System.Exception exc) 
			{ 
				System.Windows.Forms.MessageBox.Show(exc.Message + "\nin function: GetData", "VISAExample", MessageBoxButtons.OK, MessageBoxIcon.Error); 
				End_Prog();	
				return null;
			} 
		}

			/// <summary>
			/// Reads the meter's error queue, whose replies are "code,message", such as +0,"No
			/// error" giving err 0. Each nonzero entry is shown and the next one read until 0; if
			/// any were found the meter status is cleared, both sessions are closed and the process
			/// exits.
			/// </summary>
			public void Check_Error(string msg)	
		{
			int err;
			string errMsg;	
			bool ErrorFound = false;
			try
			{
				SendCmd("SYSTem:ERRor?");
				errMsg = GetData();
				err = Convert.ToInt16(errMsg.Substring(0, errMsg.IndexOf(",")));
				errMsg = errMsg.Substring(errMsg.IndexOf(",")+1, errMsg.Length - errMsg.IndexOf(",")-1); 
				while (err!=0)
				{
					System.Windows.Forms.MessageBox.Show(msg + "\nError Number: " + err + "," + errMsg, "VISAExample"); 
					SendCmd("SYSTem:ERRor?");
					errMsg = GetData();
					err = Convert.ToInt16(errMsg.Substring(0, errMsg.IndexOf(",")));
					errMsg = errMsg.Substring(errMsg.IndexOf(",")+1, errMsg.Length - errMsg.IndexOf(",")-1); 
					ErrorFound=true;
				}
		
				if (ErrorFound==true)
				{
					SendCmd("*CLS");
					errorStatus = visa32.viClose (vi);
					errorStatus = visa32.viClose (videfaultRM);
					System.Environment.Exit(0);
				}
			}

			catch (System.Exception exc) 
			{ 
				System.Windows.Forms.MessageBox.Show(exc.Message + "\nin function: CheckError", "VISAExample"); 
				End_Prog();
			} 
		}

		public void End_Prog()
		{
			// Sessions are closed only when connected is set, and the process always exits
			// afterwards.
			if (connected)
				{
				errorStatus = visa32.viClose (vi);
				errorStatus = visa32.viClose (videfaultRM);
				}
			System.Environment.Exit(0);
		}



		private void SelectIO_Click(object sender, System.EventArgs e)
		{
			OpenPort();
		}




		private void RunProg_Click(object sender, System.EventArgs e)
		{
			RunProgram();
		}

		private void EndProg_Click(object sender, System.EventArgs e)
		{
			End_Prog();
		}

		private void GPIBType_CheckedChanged(object sender, System.EventArgs e)
		{
			// Both the button being unchecked and the one being checked raise this event; the
			// second call finds connected false and closes nothing. The next Get Readings reopens
			// with the newly selected address.
			if (connected) errorStatus = visa32.viClose(vi);
			connected = false;
		}

		private void USBType_CheckedChanged(object sender, System.EventArgs e)
		{
			if (connected) errorStatus = visa32.viClose(vi);
			connected = false;
		}

		private void LANType_CheckedChanged(object sender, System.EventArgs e)
		{
			if (connected) errorStatus = visa32.viClose(vi);
			connected = false;			
		}

		/// <summary>
		/// Shows the same instructions that Readings adds to the list after each run.
		/// </summary>
		private void VisaExample_Load(object sender, System.EventArgs e)
		{
			listBox1.Enabled=true;
			listBox1.Visible=true;
			listBox1.Items.Add("Select the I/O Type, enter instrument address, if needed;");
			listBox1.Items.Add("then click on \"Get Readings\". Measurement will take some time");
		}
	}
}
