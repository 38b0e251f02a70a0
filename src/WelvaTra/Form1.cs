using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;

using WZCNet;
using OpenNETCF.Net;

using System.Net;
using System.Net.Sockets;

namespace WelvaTra
{
	/// <summary>
	/// The delegate given to Control.Invoke takes no arguments of its own, so each call and its
	/// arguments travel through the queue instead. Each Invoke enqueues one entry and the
	/// marshalled ControlInvoke dequeues one, so entries are consumed in the order they were added.
	/// </summary>
	public class ControlInvoker
	{
		private Control control;
		private Queue argumentInvokeList = new Queue();

		public ControlInvoker(Control control)
		{
			this.control = control;
		}

		private class MethodCall
		{
			public MethodCallInvoker invoker;
			public object[] arguments;
			public MethodCall(MethodCallInvoker invoker, object[] arguments)
			{
				this.invoker = invoker;
				this.arguments = arguments;
			}
		}

		/// <summary>
		/// The params array reaches the target whole: Invoke(addItemToListBox, debugListBox, "loop
		/// start") gives args[0] the list box and args[1] the text.
		/// </summary>
		public void Invoke(MethodCallInvoker invoker, params object[] arguments) 
		{
			argumentInvokeList.Enqueue(new MethodCall(invoker, arguments));
			control.Invoke(new EventHandler(ControlInvoke));
		}

		private void ControlInvoke(object sender, EventArgs e) 
		{
			MethodCall meth = (MethodCall)argumentInvokeList.Dequeue();
			meth.invoker.Invoke(meth.arguments);
		}
	}

	public class IcmpPacket
	{
		public byte Type;
		public byte SubCode;
		public ushort CheckSum;
		public ushort Identifier;
		public ushort SequenceNumber;
		public byte[] Data;
	}


	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.ListBox foundListBox;
		private System.Windows.Forms.ListBox internetListbox;
		private Adapter adapt;
		private Thread mainthread;
		private bool finished = false;
		private System.Windows.Forms.ListBox debugListBox;
		private bool running = false;
		private ControlInvoker invoker;

		// The menu handlers clear the first two on the UI thread while the worker fills them.
		private Hashtable seenAps = Hashtable.Synchronized(new Hashtable());
		/// <summary>
		/// Keyed by MAC, these are the APs that produced a usable address; Runner does not push
		/// them again even when their signal grows.
		/// </summary>
		private Hashtable obtainedIPAps=Hashtable.Synchronized(new Hashtable());
		private Hashtable internetAps = new Hashtable();
		/// <summary>
		/// Both values are in milliseconds: with 20000 and 5000 the wait loop sleeps, then checks
		/// CONNECTED, at about 5, 10, 15 and 20 s, which makes four checks.
		/// </summary>
		private int timeBetweenConnectAttempts = 5000;
		private int waitTimeForConnect = 20000;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.TextBox infoBox;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.MenuItem aboutMenuItem;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem exitMenuItem;
		private System.Windows.Forms.MenuItem clearInternet;
		private System.Windows.Forms.MenuItem clearAllMenuItem;
		private System.Windows.Forms.MenuItem cleanMenuItem;

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			invoker=new ControlInvoker(this);
			WZCManager.Init();
			WZCDevice[] devs=WZCManager.GetDevices();
			// Needs at least one device; an empty array makes this indexing throw.
			WZCManager.CurrentDevice=devs[0];

			// The worker's first act is an Invoke, which needs the window handle.
			CreateHandle();
			// The worker starts from the constructor, so scanning begins before the form is shown.
			mainthread=new Thread(new ThreadStart(Runner));
			mainthread.Start();
		}

		/// <summary>
		/// Clears running and blocks until Runner sets finished, so WZCManager.Close runs only
		/// after the worker has left its loop. Runner checks running only between sleeps of up to 5
		/// s, so this wait can take several seconds; meanwhile the worker's Invoke calls still run.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			Console.WriteLine("closed");
			running=false;
			while(!finished)
			{
				Console.WriteLine("Waiting");
				// Pumping messages lets the worker's pending Control.Invoke calls run; without it
				// the worker would stay blocked there and never set finished.
				Application.DoEvents();
				Thread.Sleep(1000);
			}
			WZCManager.Close();
			base.OnClosed (e);
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.cleanMenuItem = new System.Windows.Forms.MenuItem();
			this.foundListBox = new System.Windows.Forms.ListBox();
			this.timer1 = new System.Windows.Forms.Timer();
			this.internetListbox = new System.Windows.Forms.ListBox();
			this.debugListBox = new System.Windows.Forms.ListBox();
			this.infoBox = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.aboutMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.exitMenuItem = new System.Windows.Forms.MenuItem();
			this.clearInternet = new System.Windows.Forms.MenuItem();
			this.clearAllMenuItem = new System.Windows.Forms.MenuItem();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.menuItem1);
			// 
			// menuItem1
			// 
			this.menuItem1.MenuItems.Add(this.aboutMenuItem);
			this.menuItem1.MenuItems.Add(this.menuItem3);
			this.menuItem1.MenuItems.Add(this.cleanMenuItem);
			this.menuItem1.MenuItems.Add(this.clearInternet);
			this.menuItem1.MenuItems.Add(this.clearAllMenuItem);
			this.menuItem1.MenuItems.Add(this.exitMenuItem);
			this.menuItem1.Text = "Tools";
			// 
			// cleanMenuItem
			// 
			this.cleanMenuItem.Text = "Clear Seen List";
			this.cleanMenuItem.Click += new System.EventHandler(this.cleanMenuItem_Click);
			// 
			// foundListBox
			// 
			this.foundListBox.Location = new System.Drawing.Point(8, 16);
			this.foundListBox.Size = new System.Drawing.Size(112, 171);
			// 
			// internetListbox
			// 
			this.internetListbox.Location = new System.Drawing.Point(128, 16);
			this.internetListbox.Size = new System.Drawing.Size(104, 93);
			// 
			// debugListBox
			// 
			this.debugListBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
			this.debugListBox.Location = new System.Drawing.Point(8, 184);
			this.debugListBox.Size = new System.Drawing.Size(224, 80);
			// 
			// infoBox
			// 
			this.infoBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
			this.infoBox.Location = new System.Drawing.Point(128, 104);
			this.infoBox.Multiline = true;
			this.infoBox.Size = new System.Drawing.Size(104, 80);
			this.infoBox.Text = "textBox1";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 0);
			this.label1.Size = new System.Drawing.Size(100, 16);
			this.label1.Text = "Seen";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(128, 0);
			this.label2.Text = "Internet Available";
			// 
			// aboutMenuItem
			// 
			this.aboutMenuItem.Text = "About";
			this.aboutMenuItem.Click += new System.EventHandler(this.aboutMenuItem_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Text = "-";
			// 
			// exitMenuItem
			// 
			this.exitMenuItem.Text = "Exit";
			this.exitMenuItem.Click += new System.EventHandler(this.exitMenuItem_Click);
			// 
			// clearInternet
			// 
			this.clearInternet.Text = "Clear Internet Available List";
			this.clearInternet.Click += new System.EventHandler(this.clearInternet_Click);
			// 
			// clearAllMenuItem
			// 
			this.clearAllMenuItem.Text = "Clear all and restart";
			this.clearAllMenuItem.Click += new System.EventHandler(this.clearAllMenuItem_Click);
			// 
			// Form1
			// 
			this.Controls.Add(this.infoBox);
			this.Controls.Add(this.debugListBox);
			this.Controls.Add(this.internetListbox);
			this.Controls.Add(this.foundListBox);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Menu = this.mainMenu1;
			this.Text = "WelvaTra";
		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main() 
		{
			Application.Run(new Form1());
		}

		public void Runner()
		{
			running=true;
			while(running)
			{
				Console.WriteLine("runngin");
				invoker.Invoke(new MethodCallInvoker(addItemToListBox),debugListBox,"loop start");
				try
				{
					// Starts a fresh scan and then reads the available list.
					AccessPoint[] lst=WZCManager.CurrentDevice.ScanAvailableAPs();
					invoker.Invoke(new MethodCallInvoker(addItemToListBox),debugListBox,"Found "+lst.Length+" APs");
					// A Stack, so the AP pushed last in the scan order is tried first.
					Stack toTry=new Stack();
          // get the strongest AP that we havent managed to connect and get an IP for, 
          // and just haven't seen before
					foreach(AccessPoint ap in lst)
					{
						if(ap.AuthenticationMode==NDIS_802_11_AUTHENTICATION_MODE.Ndis802_11AuthModeOpen && ap.InfrastructureMode==NDIS_802_11_NETWORK_INFRASTRUCTURE.Ndis802_11Infrastructure && ap.Privacy==1)
						{
							// seenAps is keyed by MacAddress; null means this AP has not been seen
							// before.
							AccessPoint storedAp=(AccessPoint)seenAps[ap.MAC];
							invoker.Invoke(new MethodCallInvoker(addItemToListBox),debugListBox,ap.SSID+" "+ap.SignalStrength);
							if(storedAp==null)
							{
								seenAps.Add(ap.MAC,ap);
								invoker.Invoke(new MethodCallInvoker(addItemToListBox),foundListBox,ap.SSID);
								toTry.Push(ap);
								
							}
							else
							{
								// Example: stored strength 40, now 55, no IP yet: the entry is
								// replaced and the AP queued; at 30 nothing changes and 40 stays
								// the bar.
								if(!obtainedIPAps.Contains(ap.MAC)) //no ip, try this one
									if(ap.SignalStrength>storedAp.SignalStrength)
									{
										// Storing the stronger reading raises the bar for the next
										// comparison.
										seenAps[storedAp.MAC]=ap;
										toTry.Push(ap);
									}
							}
						}
					}
					invoker.Invoke(new MethodCallInvoker(addItemToListBox),debugListBox,toTry.Count+(toTry.Count==1?" is":" are")+" new or stronger signal(no IP previously)");

					while(toTry.Count>0 && running)
					{
						AccessPoint tap=(AccessPoint)toTry.Pop();
						invoker.Invoke(new MethodCallInvoker(addItemToListBox),debugListBox,"Trying "+tap.SSID+" "+tap.SignalStrength);
						AccessPoint[] listaps=new AccessPoint[]{tap};
						// Making this AP the only preferred entry steers the card towards it.
						WZCManager.CurrentDevice.SetPrefferedList(listaps);					
						long starttime=Environment.TickCount;
						bool connected=false;
						invoker.Invoke(new MethodCallInvoker(addItemToListBox),debugListBox,"Attempting connection");
						while(starttime+waitTimeForConnect> Environment.TickCount && running) // wait max waittime
						{
							invoker.Invoke(new MethodCallInvoker(addItemToListBox),debugListBox,"Waiting...");
							Thread.Sleep(timeBetweenConnectAttempts); // sleep and clock		
							if(WZCManager.CONNECTED)
							{
								connected=true;
								break;
							}
						}
			
						if(connected)
						{		
							invoker.Invoke(new MethodCallInvoker(addItemToListBox),debugListBox,"Connected to "+tap.SSID);
							string ip="";
							System.Threading.Thread.Sleep(1000); //wait for other stuff to happen, not totally sure how it works yet
							invoker.Invoke(new MethodCallInvoker(addItemToListBox),debugListBox,"Requesting IP Address");
							// Polls five times, 2 s apart; ip keeps the first address from the
							// last poll.
							for(int i=0;i<5;i++)
							{
								string strHostName =Dns.GetHostName() ;
								IPHostEntry ipEntry=Dns.GetHostByName(strHostName);
								IPAddress [] address=ipEntry.AddressList;
								ip=address[0]+"";
								// Passing an explicit object[] makes it the params array itself,
								// so updateIP sees args[0] as the IP and "nextver" in the other
								// three slots.
								invoker.Invoke(new MethodCallInvoker(updateIP),new object[]{ip,"nextver","nextver","nextver"});
								System.Threading.Thread.Sleep(2000);

								if(!running)
									break;
							}
							// Leaves the toTry loop so Runner can reach finished.
							if(!running)
								break;

							if(ip!="0.0.0.0" && ip!="127.0.0.1")
							{
								obtainedIPAps[tap.MAC]=tap;
								invoker.Invoke(new MethodCallInvoker(addItemToListBox),debugListBox,"Have IP "+ip+" trying web");
								try
								{
									// Any exception, including the 5000 ms timeout, is reported as
									// "Web timeout"; only a response adds the SSID to the internet
									// list.
									WebRequest network=WebRequest.Create("http://www.google.com");
									network.Timeout=5000;
									HttpWebResponse hw= (HttpWebResponse) network.GetResponse();
									
									invoker.Invoke(new MethodCallInvoker(addItemToListBox),debugListBox,hw.StatusCode);
									invoker.Invoke(new MethodCallInvoker(addItemToListBox),internetListbox,tap.SSID);
									hw.Close();

								}
								catch(Exception)
								{
									invoker.Invoke(new MethodCallInvoker(addItemToListBox),debugListBox,"Web timeout");
								}
							}
							else
							{
								invoker.Invoke(new MethodCallInvoker(addItemToListBox),debugListBox,"Didn't get an IP so giving up");
							}
						} // single attempt to connect
					}
				}
				catch(System.IO.IOException ex)
				{
					System.Threading.Thread.Sleep(1000);
					invoker.Invoke(new MethodCallInvoker(addItemToListBox),debugListBox,ex.Message);
					invoker.Invoke(new MethodCallInvoker(addItemToListBox),debugListBox,"Waiting on WZC to be free");
				}

				// A 3 s pause between scan rounds.
				System.Threading.Thread.Sleep(3000);
				
			}
			// OnClosed waits for this flag before calling WZCManager.Close.
			finished=true;
		}

		private void updateIP(object[] args)
		{
			infoBox.Text="IP Address: "+args[0];
			infoBox.Text+="\r\nSubnet Mask: "+args[1];
			infoBox.Text+="\r\nGateway: "+args[2];
			infoBox.Text+="\r\nDHCP: "+args[3];
		}

		private void addItemToListBox(object[] args)
		{
			ListBox lb=(ListBox)args[0];
			lb.Items.Add(args[1]);
			// Selecting the last item scrolls the newest message into view.
			lb.SelectedIndex=lb.Items.Count-1;
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
		}

		private void cleanMenuItem_Click(object sender, System.EventArgs e)
		{
			// With seenAps empty, every AP counts as new at the next scan, so it is listed and
			// tried again.
			seenAps.Clear();
			foundListBox.Items.Clear();
		}

		private void aboutMenuItem_Click(object sender, System.EventArgs e)
		{
			MessageBox.Show("WelvaTra 0.1\nJane Doe\njane.doe@mail.example\nCopyright 2004\nPlease use responsibly");
		}

		private void exitMenuItem_Click(object sender, System.EventArgs e)
		{
			// Close runs OnClosed, which blocks until the worker has finished.
			this.Close();
			this.Dispose();
		}

		private void clearInternet_Click(object sender, System.EventArgs e)
		{
			internetAps.Clear();
			internetListbox.Items.Clear();
			// Clearing obtainedIPAps lets APs that already gave an IP be retried when their signal
			// improves.
			obtainedIPAps.Clear();
		}

		/// <summary>
		/// Clears every table, so the next scan treats all APs as new and none as already having an
		/// IP.
		/// </summary>
		private void clearAllMenuItem_Click(object sender, System.EventArgs e)
		{
			internetAps.Clear();
			internetListbox.Items.Clear();
			obtainedIPAps.Clear();

			seenAps.Clear();
			foundListBox.Items.Clear();
		}
	}
}
