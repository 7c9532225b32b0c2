using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using VControl.entity;
using VControl.work;

namespace VControl
{
	/// <summary>
	/// MainWindow.xaml 的交互逻辑
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Holds the key currently held down; while it is non-empty, KeyDown does nothing until the
		/// matching KeyUp clears it, so one key drives the relays at a time.
		/// </summary>
		private string str_cur_key = "";
		private NetClient.EventHandle eventHandle;
		/// <summary>
		/// Log queue shared with the ShowTig thread and with NetClient through Common.mainWindow;
		/// entries are added at the end and removed from index 0.
		/// </summary>
		public List<string> listTig = new List<string>();
		private bool is_running = true;

		private NetClient netClient = new NetClient();

		/// <summary>
		/// Configured key names, uppercased so they compare with Key.ToString() values such as "A"
		/// or "D1"; each setting must exist, since a missing one yields null and ToUpper throws.
		/// </summary>
		private string input_key_1 = "";
		private string input_key_2 = "";
		private string input_key_3 = "";
		private string input_key_4 = "";
		private string input_key_5 = "";
		private string input_key_6 = "";
		private string input_key_7 = "";
		private string input_key_8 = "";

		public MainWindow()
		{
			InitializeComponent();
			// Set before the connection starts because NetClient writes to
			// Common.mainWindow.listTig after connecting.
			Common.mainWindow = this;

			//启动输出信息线程
			Thread threadTig = new Thread(new ThreadStart(ShowTig));
			// Runs until Window_Closing clears is_running.
			threadTig.Start();

			ObjectForScriptingHelper jsMethod = new ObjectForScriptingHelper(this);
			jsMethod.device_id = ConfigurationManager.AppSettings["device_id"];
			try
			{
				// A missing or non-numeric setting leaves device_port at 0.
				jsMethod.device_port = int.Parse(ConfigurationManager.AppSettings["device_port"]);

			}
			catch (Exception) { }
			jsMethod.device_username = ConfigurationManager.AppSettings["device_username"];
			jsMethod.device_pwd = ConfigurationManager.AppSettings["device_pwd"];

			input_key_1 = ConfigurationManager.AppSettings["input_key_1"].ToUpper();
			input_key_2 = ConfigurationManager.AppSettings["input_key_2"].ToUpper();
			input_key_3 = ConfigurationManager.AppSettings["input_key_3"].ToUpper();
			input_key_4 = ConfigurationManager.AppSettings["input_key_4"].ToUpper();
			input_key_5 = ConfigurationManager.AppSettings["input_key_5"].ToUpper();
			input_key_6 = ConfigurationManager.AppSettings["input_key_6"].ToUpper();
			input_key_7 = ConfigurationManager.AppSettings["input_key_7"].ToUpper();
			input_key_8 = ConfigurationManager.AppSettings["input_key_8"].ToUpper();

			// Makes the helper reachable from the page's script as window.external.
			wbContent.ObjectForScripting = jsMethod;
			wbContent.Navigate(new Uri(Environment.CurrentDirectory + "/html/view.html", UriKind.Absolute));

			eventHandle = new NetClient.EventHandle(recHandle);

			// Subscribed before connectServer, which raises RecHandle at once.
			netClient.RecHandle += this.recHandle;

			string relay_ip = ConfigurationManager.AppSettings["relay_ip"];
			int relay_port = 0;
			try
			{
				// A missing or invalid port leaves 0, so connectServer skips the connection
				// attempt.
				relay_port = int.Parse(ConfigurationManager.AppSettings["relay_port"]);
			}
			catch (Exception) { }
			netClient.connectServer(relay_ip, relay_port);//建立连接连接
		}


		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			// Ignores key repeats and other keys while one key is held.
			if (str_cur_key == null || str_cur_key.Length == 0)
			{
				string key_value = e.Key.ToString();
				// Only one- or two-character key names count, e.g. "A" or "F1"; "Space" or "F10"
				// are ignored.
				if (key_value.Length < 3)
				{
					str_cur_key = key_value;
					lblDown.Content = "按下:" + key_value;

					// Index 0 is the highest bit, so input_key_8 maps to 128 and input_key_1 to 1;
					// pressing the key set as input_key_3 sets key_byte[5] and sends 4. Inputs
					// sharing a key set several bits.
					byte[] key_byte = new byte[8];
					if (input_key_8 == key_value)
					{
						key_byte[0] = 1;
					}
					if (input_key_7 == key_value)
					{
						key_byte[1] = 1;
					}
					if (input_key_6 == key_value)
					{
						key_byte[2] = 1;
					}
					if (input_key_5 == key_value)
					{
						key_byte[3] = 1;
					}
					if (input_key_4 == key_value)
					{
						key_byte[4] = 1;
					}
					if (input_key_3 == key_value)
					{
						key_byte[5] = 1;
					}
					if (input_key_2 == key_value)
					{
						key_byte[6] = 1;
					}
					if (input_key_1 == key_value)
					{
						key_byte[7] = 1;
					}
					int key = arrBitToInt(key_byte);
					string str_send = "RELAY-SET_ALL-1," + key.ToString();
					sendData(str_send);
				}
			}
		}

		private void Window_KeyUp(object sender, KeyEventArgs e)
		{
			string key_value = e.Key.ToString();
			// Only releasing the key that started the press resets all relays.
			if (str_cur_key == key_value)
			{
				str_cur_key = "";
				lblUp.Content = "抬起:" + e.Key.ToString();
				string str_send = "RELAY-SET_ALL-1,0";
				sendData(str_send);
			}
		}

		private void sendData(string strSend)
		{
			if (netClient != null)
			{
				netClient.sendData(strSend);
			}
			listTig.Add("send:" + strSend);
		}

		private void recHandle(string serverHost, int serverPort, string recStr)
		{
			// Runs on NetClient's threads, so it only queues text for ShowTig instead of touching
			// controls.
			listTig.Add("rec:" + recStr);

			//扫描设备后测试指令
			if (recStr.StartsWith("RELAY-SCAN_DEVICE-CHANNEL_"))
			{
				sendData("RELAY-TEST-NOW");
			}
		}

		/// <summary>
		/// Reads arrBit[0] as the top bit: {0,0,0,0,0,1,0,1} gives 4 + 1 = 5; any length other than
		/// 8 returns 0.
		/// </summary>
		private int arrBitToInt(byte[] arrBit)
		{
			int result = 0;
			if (arrBit != null && arrBit.Length == 8)
			{
				result += arrBit[0] * 128;
				result += arrBit[1] * 64;
				result += arrBit[2] * 32;
				result += arrBit[3] * 16;
				result += arrBit[4] * 8;
				result += arrBit[5] * 4;
				result += arrBit[6] * 2;
				result += arrBit[7];
			}
			return result;
		}

		private void ShowTig()
		{
			while (is_running)
			{
				try
				{
					if (listTig != null && listTig.Count > 0)
					{
						// The head entry is copied before the lambda so the UI append still has it
						// after RemoveAt.
						string tig = listTig[0] + "\n";
						this.Dispatcher.BeginInvoke(new Action(() =>
						{
							this.rtbTig.AppendText(tig);
						}), null);

						listTig.RemoveAt(0);
					}
					// Polls every 10 ms; the catch keeps the loop alive after any error.
					Thread.Sleep(10);
				}
				catch (Exception) { }
			}
		}

		private void btnClear_Click(object sender, RoutedEventArgs e)
		{
			listTig.Clear();
			// Replacing the document empties the box; the queue is cleared first so pending lines
			// do not reappear.
			rtbTig.Document = new FlowDocument();
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Stopping ShowTig and then closing the socket also ends NetClient's receive loop.
			is_running = false;
			if (netClient != null)
			{
				netClient.Close();
			}
		}
	}

	/// <summary>
	/// 实现与 HTML 的互操作
	/// </summary>
	[System.Runtime.InteropServices.ComVisibleAttribute(true)]//使这个类对 COM 可见。
	public class ObjectForScriptingHelper
	{
		/// <summary>
		/// The device fields are filled from settings by MainWindow.
		/// </summary>
		private MainWindow mainWindow;
		public string device_id = "";
		public int device_port = 0;
		public string device_username = "";
		public string device_pwd = "";
		public ObjectForScriptingHelper(MainWindow main)
		{
			mainWindow = main;
		}
		/// <summary>
		/// Called from page script as window.external.HtmlCmd and shows the given text.
		/// </summary>
		public void HtmlCmd(string cmd)
		{
			MessageBox.Show(cmd);
		}
	}
}
