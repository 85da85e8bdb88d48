/*
 * A WPF window that lists nearby Wi-Fi networks and reads or writes a serial-attached device's
 * SSID and key settings using AT commands. The Read and Write buttons open the chosen COM port at
 * 9600 baud, set writeCmd and start a 200 ms DispatcherTimer. Each timer_Tick runs one step of a
 * state machine held in masterState: a connect and optional "+++" escape handshake, then query or
 * save commands. The steps share a tick countdown in timer_100ms, an escape retry count and a line
 * buffer. Every success, timeout or error ends in ClosePort, which returns the state to Idle and
 * stops the timer.
 */
using ManagedNativeWifi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace WifiAdaptorSetup;

/// <summary>
/// Session steps in the order timer_Tick walks them; the states after WaitEscapeComplete are
/// handled by the line-reading default branch.
/// </summary>
public enum MasterStates : int
{
    Idle = 0,   
    Connect,
    WaitConnectAck,
    SendEscape,
    WaitEscapeAck,
    WaitEscapeComplete,
    ReadSsid,
    WaitSsid,
    ReadPassword,
    WaitPassword,
    SaveSsid,
    WaitSaveSsid,
    SavePassword,
    WaitSavePassword

}

public partial class MainWindow : Window
{
    DispatcherTimer timer;
    SerialPort serialPort;

    /// <summary>
    /// Countdown in timer ticks, not in 100 ms units: at the 200 ms interval set by Read and Write,
    /// 10 ticks is about 2 s and 5 ticks is about 1 s.
    /// </summary>
    byte timer_100ms = 0;
    /// <summary>
    /// Holds received text until a newline arrives; it is emptied after each line is taken and
    /// after each command is sent.
    /// </summary>
    private string incomingBuffer = "";

    MasterStates masterState;

    /// <summary>
    /// Picks the branch taken after the handshake: true goes to SaveSsid, false to ReadSsid.
    /// </summary>
    bool writeCmd;

    /// <summary>
    /// Escape attempts left, set to 3 when the connect handshake times out.
    /// </summary>
    int escapeRetry;

    /// <summary>
    /// The 100 ms interval is replaced by 200 ms before any session starts, and the timer only runs
    /// between a successful openPort and ClosePort.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // Set up timer
        timer = new DispatcherTimer();
        timer.Interval = TimeSpan.FromMilliseconds(100);
        timer.Tick += timer_Tick;

        cmdClose.IsEnabled = false;
        serialPort = new SerialPort();
    }

    /// <summary>
    /// Fills the port list, selects the first entry and runs a first network scan; a scan failure
    /// is only reported and does not stop the window.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        timer.IsEnabled = false;
        timer_100ms = 0;

        List<string> portList = new List<string>();
        portList.AddRange(SerialPort.GetPortNames());
        cmbPort.ItemsSource = portList;

        cmbPort.SelectedIndex = 0;

        masterState = MasterStates.Idle;
        try
        {
            await ScanAndPopulateAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error scanning networks: " + ex.Message);
        }
        finally
        {
            ScanButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The button stays disabled while a scan runs so clicks cannot overlap, and the list is
    /// cleared first because ScanAndPopulateAsync only adds items.
    /// </summary>
    private async void ScanButton_Click(object sender, RoutedEventArgs e)
    {
        ScanButton.IsEnabled = false;
        cmbSsid.Items.Clear();
        try
        {
            await ScanAndPopulateAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error scanning networks: " + ex.Message);
        }
        finally
        {
            ScanButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Waits up to 3 s for a fresh scan, then keeps only the strongest entry for each non-blank
    /// SSID and lists them strongest first. Example: "Home" at 40 and 70 and "Cafe" at 55 give
    /// "Home", then "Cafe".
    /// </summary>
    private async Task ScanAndPopulateAsync()
    {
        // Trigger a real scan and wait for it to complete
        await NativeWifi.ScanNetworksAsync(TimeSpan.FromSeconds(3));

        // Populate combobox with scanned SSIDs (deduplicated, strongest signal first)
        foreach (var network in NativeWifi.EnumerateAvailableNetworks()
            .Where(n => !string.IsNullOrWhiteSpace(n.Ssid.ToString()))
            .GroupBy(n => n.Ssid.ToString())
            .Select(g => g.OrderByDescending(n => n.SignalQuality).First())
            .OrderByDescending(n => n.SignalQuality)
            .ToList())
        {
            cmbSsid.Items.Add($"{network.Ssid}");
        }
    }


    /// <summary>
    /// Opens the link through the shell in the default browser; marking the event handled stops the
    /// window from navigating itself.
    /// </summary>
    private void fdsUrl_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    /// <summary>
    /// Re-reads the port names each time the list opens, so adaptors plugged in after start-up show
    /// up.
    /// </summary>
    private void cmbPort_DropDownOpened(object sender, EventArgs e)
    {
        List<string> portList = new List<string>();
        portList.AddRange(SerialPort.GetPortNames());
        cmbPort.ItemsSource = portList;
    }

    /// <summary>
    /// Starts a read session: on success, Read and Write are locked until ClosePort, and the next
    /// tick sends the connect line because the state is Connect.
    /// </summary>
    private void cmdRead_Click(object sender, RoutedEventArgs e)
    {
        if (cmbPort.Text.Length == 0)
        {
            lblConnectionStatus.Text = "COM Port Error";
            return;
        }
        // try connect
        if (openPort(cmbPort.Text, 9600, true) == 0)
        {
            MultilineTextBox.AppendText("Port is Open \n");               

            cmdRead.IsEnabled = false;
            cmdWrite.IsEnabled = false;
            cmdClose.IsEnabled = true;

            lblConnectionStatus.Text = "Read from Device ...";

            timer.Interval = TimeSpan.FromMilliseconds(200);  // 200ms process
            timer.IsEnabled = true;

            writeCmd = false;

            masterState = MasterStates.Connect;
        }
        else
        {
            lblConnectionStatus.Text = "Failed to open Com Port";
        }
    }

    /// <summary>
    /// ClosePort already restores these buttons; these two lines repeat that.
    /// </summary>
    private void cmdClose_Click(object sender, RoutedEventArgs e)
    {
        ClosePort();
        MultilineTextBox.AppendText("Port is Close\n");

        cmdRead.IsEnabled = true;
        cmdWrite.IsEnabled = true;
    }

    /// <summary>
    /// Starts a write session. The SSID and password boxes are locked as well, because SaveSsid and
    /// SavePassword read their text on later ticks.
    /// </summary>
    private void cmdWrite_Click(object sender, RoutedEventArgs e)
    {
        if(cmbSsid.Text.Length == 0 || txtPassword.Text.Length == 0)
        {
            lblConnectionStatus.Text = "SSID and Password cannot be empty";
            return;
        }
        
        if (cmbPort.Text.Length == 0)
        {
            lblConnectionStatus.Text = "COM Port Error";
            return;
        }
        // try connect
        if (openPort(cmbPort.Text, 9600, true) == 0)
        {
            MultilineTextBox.AppendText("Port is Open \n");

            cmdRead.IsEnabled = false;
            cmdWrite.IsEnabled = false;
            cmdClose.IsEnabled = true;

            cmbSsid.IsEnabled = false;
            txtPassword.IsEnabled = false;

            lblConnectionStatus.Text = "Write to Device ...";

            timer.Interval = TimeSpan.FromMilliseconds(200);  // 200ms process
            timer.IsEnabled = true;

            writeCmd = true;
            masterState = MasterStates.Connect;
        }
        else
        {
            lblConnectionStatus.Text = "Failed to open Com Port";
        }
    }

    private void txtSsid_Leave(object sender, RoutedEventArgs e)
    {

    }

    /// <summary>
    /// Filters keys in the SSID and password boxes by setting Handled. Backspace and Delete always
    /// pass; other keys are blocked once the text reaches MaxLength.
    /// </summary>
    private void txtSsidPassword_KeyPress(object sender, KeyEventArgs e)
    {
        TextBox tb = (TextBox)sender;
        Key key = e.Key;

        // Allow Backspace and Delete
        if (key == Key.Back || key == Key.Delete)
            return;

        // Block if max length reached
        if (tb.Text.Length >= tb.MaxLength)
        {
            e.Handled = true;
            return;
        }

        // Allow ASCII only: the character the key types (MAPVK_VK_TO_CHAR) must be printable
        // ASCII 32-126. Keys that type none (0), and Tab, which moves the focus, pass.
        char c = (char)MapVirtualKey((uint)KeyInterop.VirtualKeyFromKey(key), 2);
        // Example: 'a' maps to 97 and passes, Enter maps to 13 and is blocked, and arrow keys map
        // to 0 and pass.
        if (c != 0 && c != '\t' && (c < 32 || c >= 127))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// With map type 2 the call returns the key's unshifted character, or 0 for keys that type
    /// none.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern uint MapVirtualKey(uint uCode, uint uMapType);

    private void cmbSsid_DropDownOpened(object sender, EventArgs e)
    {

    }

    /// <summary>
    /// Runs at most one protocol step per tick. Send states write a command and arm timer_100ms,
    /// and wait states poll the port without blocking and count down only when the expected reply
    /// is absent.
    /// </summary>
    private void timer_Tick(object? sender, EventArgs? e)
    {
        string rxStr;

        // A port that fails or is unplugged during any step ends the session.
        try
        {
            switch (masterState){
                case MasterStates.Idle:
                    break;

                // A bare line ending tests whether the device answers; the device has 10 ticks to
                // reply.
                case MasterStates.Connect:
                    serialPort.Write("\r\n");
                    masterState =  MasterStates.WaitConnectAck;
                    timer_100ms = 10;
                    break;

                // Only the start of what arrived in this tick is compared. An echoed line ending
                // gets "AT+E" sent back and the state stays the same; the "+ERR=-1" or "+ok" reply
                // moves on. Only empty reads count down, and 10 of them lead to the escape
                // sequence.
                case MasterStates.WaitConnectAck:
                    rxStr = serialPort.ReadExisting();
                    if (rxStr.Length >= 2 && rxStr.Substring(0, 2).Equals("\r\n"))
                    {
                        serialPort.Write("AT+E\r");
                    }
                    else if (rxStr.Length >= 11 && rxStr.Substring(0, 11).Equals("+ERR=-1\r\n\r\n"))
                    {
                        masterState = writeCmd? MasterStates.SaveSsid : MasterStates.ReadSsid;
                    }
                    else if (rxStr.Length >= 13 && rxStr.Substring(0, 13).Equals("AT+E\n\r+ok\r\n\r\n"))
                    {
                        masterState = writeCmd ? MasterStates.SaveSsid : MasterStates.ReadSsid;
                    }
                    else if (rxStr.Length == 0)
                    {
                        if(--timer_100ms==0)
                        {
                            escapeRetry = 3;
                            masterState = MasterStates.SendEscape;
                        }
                    
                    }
                    else
                    {
                        // Any other reply ends the session at once.
                        MultilineTextBox.AppendText("Error\r\n");
                        MultilineTextBox.ScrollToEnd();

                        ClosePort();
                        lblConnectionStatus.Text = "Connection Error";
                    }
                
                    break;

                // Pending input is dropped first, so the next byte read is the reply to "+++".
                case MasterStates.SendEscape:
                    serialPort.ReadExisting();

                    serialPort.Write("+++");
                    MultilineTextBox.AppendText("Escape\r\n");
                    MultilineTextBox.ScrollToEnd();
                
                    masterState = MasterStates.WaitEscapeAck;
                    timer_100ms = 10;
                    break;

                // Reads one byte per tick. 'a' is answered with "a" and gives 5 ticks for the
                // final reply. Any other byte is logged, and that tick does not count down.
                case MasterStates.WaitEscapeAck:
                    if (serialPort.BytesToRead > 0)
                    {
                        byte c = (byte)serialPort.ReadByte();
                        if (c == 'a')
                        {
                            serialPort.Write("a");
                            timer_100ms = 5;
                            masterState = MasterStates.WaitEscapeComplete;
                        }
                        else
                        {
                            MultilineTextBox.AppendText("Escape Error\r\n");
                            MultilineTextBox.ScrollToEnd();
                        }
                    }
                    else if(--timer_100ms==0)
                    {
                        // With escapeRetry at 3, the first two timeouts resend "+++" and the third
                        // closes the port, so "+++" is sent three times in total.
                        if(--escapeRetry==0)
                        {
                            ClosePort();
                            lblConnectionStatus.Text = "Connection Error";

                            MultilineTextBox.AppendText("Escape Timeout\r\n");
                            MultilineTextBox.ScrollToEnd();

                        }
                        else
                        {
                            masterState = MasterStates.SendEscape;
                        }
                    }
                    
                    break;

                case MasterStates.WaitEscapeComplete:
                    rxStr = serialPort.ReadExisting();
                    // The whole text read in this tick must equal "+ok\r\n\r\n"; the session then
                    // restarts at Connect for a second attempt at the handshake.
                    if (rxStr.Equals("+ok\r\n\r\n"))
                    {
                        masterState = MasterStates.Connect;
                    }
                    else if (--timer_100ms == 0)
                    {
                        ClosePort();
                        lblConnectionStatus.Text = "Connection Error";
                    }
                    break;

                // Command phase. Text from every tick is appended, and the part before the first
                // '\n', without its trailing '\r', becomes line. The whole buffer is then cleared,
                // so text after that newline is dropped. With no newline, line is empty and the
                // wait states count down.
                default:
                    rxStr = serialPort.ReadExisting();

                    incomingBuffer += rxStr;
                    int newlineIndex = incomingBuffer.IndexOf('\n');
                    string line;
                    if (newlineIndex >= 0)
                    {
                        line = incomingBuffer.Substring(0, newlineIndex).TrimEnd('\r');
                        incomingBuffer = "";
                    }
                    else
                    {
                        line = "";
                    }

                    switch (masterState)
                    {
                        // Queries the stored SSID; the answer has 5 ticks to arrive.
                        case MasterStates.ReadSsid:
                            MultilineTextBox.AppendText("Read SSID\r\n");
                            MultilineTextBox.ScrollToEnd();

                            serialPort.Write("AT+WSSSIDA\r");

                            incomingBuffer = "";
                            masterState = MasterStates.WaitSsid;
                            timer_100ms = 5;
                            break;

                        case MasterStates.WaitSsid:
                            // "+ok=" with at least one character after the prefix is the SSID;
                            // a bare "+ok=" is treated as no answer until the count runs out.
                            if (line.Length > 4 && line.Substring(0, 4).Equals("+ok="))
                            {
                                // Example: "+ok=HomeNet" gives "HomeNet", which is shown in the
                                // log and in the SSID box.
                                string ssid = line.Substring(4, line.Length - 4);

                                MultilineTextBox.AppendText("SSID: " + ssid + "\r\n");
                                MultilineTextBox.ScrollToEnd();

                                cmbSsid.Text = ssid;

                                masterState = MasterStates.ReadPassword;
                            }
                            else
                            {
                                if (--timer_100ms == 0)
                                {
                                    ClosePort();
                                    lblConnectionStatus.Text = "No device response";
                                }
                            }
                            break;

                        // Queries the stored key; the answer has 5 ticks to arrive.
                        case MasterStates.ReadPassword:
                            MultilineTextBox.AppendText("Read Key\r\n");
                            MultilineTextBox.ScrollToEnd();

                            serialPort.Write("AT+WSKEYA\r");

                            incomingBuffer = "";
                            masterState = MasterStates.WaitPassword;
                            timer_100ms = 5;
                            break;

                        case MasterStates.WaitPassword:
                            // Expects "+ok=" followed by comma-separated auth, cipher and key,
                            // such as "+ok=WPA2PSK,AES,secret". Only the auth and cipher fields
                            // set radio buttons; the whole reply is written to the log.
                            if (line.Length > 7 && line.Substring(0, 4).Equals("+ok="))
                            {
                                    string key = line.Substring(4, line.Length - 4);
                                    MultilineTextBox.AppendText("KEY: " + key + "\r\n");
                                    MultilineTextBox.ScrollToEnd();

                                    string[] parameters = key.Split(',');
                                    // Any auth other than "WPAPSK" selects WPA2, and any cipher
                                    // other than "AES" selects TKIP.
                                    if (parameters[0].Equals("WPAPSK"))
                                    {
                                        rbWpa.IsChecked = true;
                                    }
                                    else
                                    {
                                        rbWpa2.IsChecked = true;
                                    }

                                    if (parameters[1].Equals("AES"))
                                    {
                                        rbAes.IsChecked = true;
                                    }
                                    else
                                    {
                                        rbTkip.IsChecked = true;
                                    }

                                    // A successful read ends here; ClosePort leaves the status
                                    // label empty.
                                    ClosePort();
                           
                            }
                            else
                            {
                                if (--timer_100ms == 0)
                                {
                                    ClosePort();
                                    lblConnectionStatus.Text = "No device response";
                                }
                            }
                            break;

                        case MasterStates.SaveSsid:
                            MultilineTextBox.AppendText("Save SSID\r\n");
                            MultilineTextBox.ScrollToEnd();

                            // Sends the SSID exactly as it appears in the box; the device has 5
                            // ticks to reply.
                            serialPort.Write("AT+WSSSIDA=" + cmbSsid.Text + "\r");

                            incomingBuffer = "";
                            masterState = MasterStates.WaitSaveSsid;
                            timer_100ms = 5;
                            break;

                        case MasterStates.WaitSaveSsid:
                            // Any line starting with "+ok" counts as accepted.
                            if (line.Length >= 3 && line.Substring(0, 3).Equals("+ok"))
                            {
                                masterState = MasterStates.SavePassword;
                            }
                            else
                            {
                                if (--timer_100ms == 0)
                                {
                                    ClosePort();
                                    lblConnectionStatus.Text = "No device response";
                                }
                            }
                            break;

                        case MasterStates.SavePassword:
                            MultilineTextBox.AppendText("Save Password\r\n");
                            MultilineTextBox.ScrollToEnd();

                            // Builds the key command from the radio buttons, such as
                            // "AT+WSKEYA=WPA2PSK,AES,mypass" for WPA2 with AES.
                            string auth = rbWpa.IsChecked == true ? "WPAPSK" : "WPA2PSK";
                            string cipher = rbAes.IsChecked == true ? "AES" : "TKIP";
                            serialPort.Write("AT+WSKEYA=" + auth + "," + cipher + "," + txtPassword.Text + "\r");

                            incomingBuffer = "";
                            masterState = MasterStates.WaitSavePassword;
                            timer_100ms = 5;
                            break;

                        case MasterStates.WaitSavePassword:
                            // An accepted key ends the write session and logs Completed.
                            if (line.Length >= 3 && line.Substring(0, 3).Equals("+ok"))
                            {
                                ClosePort();

                                MultilineTextBox.AppendText("Completed\r\n");
                                MultilineTextBox.ScrollToEnd();
                            }
                            else
                            {
                                if (--timer_100ms == 0)
                                {
                                    ClosePort();
                                    lblConnectionStatus.Text = "No device response";
                                }
                            }
                            break;
                    }

                    break;


            }
        }
        catch
        {
            // The exception itself is discarded, so the status label is the only report.
            ClosePort();
            lblConnectionStatus.Text = "COM Port Error";
        }

    }

    /// <summary>
    /// Returns 0 when the port opens, -1 when opening fails and -2 for an empty name. A name longer
    /// than 4 characters that ends in a non-digit loses that one character, so "COM12x" becomes
    /// "COM12".
    /// </summary>
    private int openPort(string portName, int speed, bool reset)
    {
        int ret = 0;

        if (portName != "")
        {
            if (portName.Length > 4)
            {
                if ((portName[portName.Length - 1] > '9') || (portName[portName.Length - 1] < '0'))
                    portName = portName.Substring(0, portName.Length - 1);
            }

            // Writes may block for up to 1 s and then throw, which the catch in timer_Tick turns
            // into a session end.
            serialPort.WriteTimeout = 1000;
            serialPort.ReadTimeout = 10;

            serialPort.PortName = portName;
            serialPort.BaudRate = speed;
            serialPort.RtsEnable = true;
            // Commands are written with their own terminators, so this NewLine setting does not
            // affect what is sent.
            serialPort.NewLine = "\r\n";
            try
            {
                serialPort.Open();
                ret = 0;
            }
            catch
            {
                // Closes the port if it reports open after a failed Open, so a later attempt
                // starts from a closed port.
                if (serialPort.IsOpen == true)
                {
                    serialPort.Close();
                }
                ret = -1;
            }
        }
        else
            return -2;
        return ret;
    }

    /// <summary>
    /// Close errors are swallowed so the reset below always runs.
    /// </summary>
    public void ClosePort()
    {
        try
        {
            if (serialPort.IsOpen == true) serialPort.Close();
        }
        catch
        {
        }
        // Callers set their error text after calling ClosePort; setting it before would be erased
        // here.
        lblConnectionStatus.Text = "";

        // Idle plus a stopped timer means no later tick touches the port.
        masterState = MasterStates.Idle;
        timer.IsEnabled = false;

        cmdRead.IsEnabled = true;
        cmdWrite.IsEnabled = true;
        cmdClose.IsEnabled = false;

        cmbSsid.IsEnabled = true;
        txtPassword.IsEnabled = true;

        MultilineTextBox.AppendText("Port Closed\r\n");
        MultilineTextBox.ScrollToEnd();
    }
}
