/*
 * Edits the controller connection settings. The constructor loads the stored IP, port, password
 * and toggle state into the form. Text-change handlers mark an invalid IP or port by turning its
 * box red, and the two password boxes copy each other so either one can be shown. Test Connect
 * builds a temporary Controller and reads /script/status. Set reads the red markers back, then
 * writes and saves any changed values.
 */
using Welsarel.Studio.Bident;
using Newtonsoft.Json;
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolvoVio.Connection
{
    /// <summary>
    /// ConnectionSettingsWindow.xaml 的互動邏輯
    /// </summary>
    public partial class ConnectionSettingsWindow : Window
    {
        public ConnectionSettingsWindow()
        {
            InitializeComponent();
            // Each box is filled from the static ConnectionSettings values, so the form opens with
            // what was last saved.
            ipTextbox.Text = ConnectionSettings.ConnectionIP;
            PasswordPswbox.Password = ConnectionSettings.ConnectionPassword;
            portTextbox.Text = ConnectionSettings.SocketPort.ToString();
            // Both password boxes get the stored password, so either one can be shown first
            // without losing it.
            PasswordTextbox.Text= ConnectionSettings.ConnectionPassword;
            // The toggle's checked state is stored under the IsUploadFile setting; in this window
            // it only decides which password box is visible.
            if(ConnectionSettings.IsUploadFile == true)
            {
                PeekBtn.IsChecked = true;
                // The handler is called directly with null arguments, which it never reads. This
                // makes the box visibility match the restored state even if setting IsChecked
                // raises no Checked event, as when the value does not change.
                PeekBtn_Checked(null, null);
            }
            else
            {
                PeekBtn.IsChecked = false;
                PeekBtn_Unchecked(null, null);
            }
        }

        #region Logic
        /// <summary>
        /// IP檢查格式是否正確
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ipTextbox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The background colour is the only record of validity; setBtn_Click reads it back
            // instead of parsing the text again.
            TextBox ipTxtbox = (TextBox)sender;

            #region 檢查輸入夾位格式 正則表達式
            // The whole text must be four dotted numbers from 0 to 255.
            Regex regex = new Regex(@"^((25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(25[0-5]|2[0-4]\d|1?\d?\d)$");
            bool ip = regex.IsMatch(ipTxtbox.Text.Trim());
            if (ip)
            {
                ipTxtbox.Background = Brushes.White;
            }
            else
            {
                ipTxtbox.Background = Brushes.Red;
            }
            #endregion
        }

        /// <summary>
        /// Port檢查格式是否正確
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void portTextbox_TextChanged(object sender, TextChangedEventArgs e)
        {
            #region 檢查輸入是否是整數
            int IsInt;
            // Only a port number from 1 to 65535 passes.
            bool IsPort = int.TryParse(portTextbox.Text.Trim(), out IsInt) && IsInt > 0 && IsInt <= 65535;
            // 8080 stays white; 0, 70000 or 80a turn red, since the parse fails or the value falls
            // outside 1 to 65535.
            if (IsPort)
            {
                portTextbox.Background = Brushes.White;
            }
            else
            {
                portTextbox.Background = Brushes.Red;
            }
            #endregion
        }

        /// <summary>
        /// 同步Password Textbox跟Password Pswbox的Password
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PasswordTextbox_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Typing here updates the masked box, and any change of the masked box, typed or
            // pasted, updates this one, so both hold the same password whichever one is visible.
            PasswordPswbox.Password = PasswordTextbox.Text;
        }

        /// <summary>
        /// 同步Password Pswbox跟Password Textbox的Password
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PasswordPswbox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Mirrors the masked box into the plain box, so the value setBtn_Click reads from
            // PasswordTextbox includes text typed while the password was hidden.
            PasswordTextbox.Text = PasswordPswbox.Password;
        }
        #endregion

        #region ToggleButton

        /// <summary>
        /// 顯示使用者Password
        /// </summary>
        private void PeekBtn_Checked(object sender, RoutedEventArgs e)
        {
            // Hidden keeps each box's layout space, so switching between them does not move the
            // rest of the form.
            PasswordPswbox.Visibility = Visibility.Hidden;
            PasswordTextbox.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// 隱藏使用者Password
        /// </summary>
        private void PeekBtn_Unchecked(object sender, RoutedEventArgs e)
        {
            PasswordPswbox.Visibility = Visibility.Visible;
            PasswordTextbox.Visibility = Visibility.Hidden;
        }
        #endregion

        #region Buttons

        /// <summary>
        /// 按下Test Connect，測試與控制器的連線。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void testBtn_Click(object sender, RoutedEventArgs e)
        {
            TestConnect_To_Controller();
        }

        /// <summary>
        /// 以輸入的IP與密碼讀取控制器狀態，顯示連線結果
        /// </summary>
        private async void TestConnect_To_Controller()
        {
            lblStatus.Text = "";

            // A loading window owned by this one is shown while the request runs, and it is closed
            // on both exit paths below.
            LoadingWIN LM = new LoadingWIN();
            LM.Owner = this;
            LM.Show();

            try
            {
                // Only the typed IP and the password come from the form; the port and account are
                // the stored ConnectionPort and ConnectionAccount, not the SocketPort typed here.
                Controller tmpCtrl = new Controller(ipTextbox.Text.Trim(), ConnectionSettings.ConnectionPort, ConnectionSettings.ConnectionAccount, PasswordTextbox.Text);

                string url = "/script/status";
                var sc = await tmpCtrl.GetAsync(url);
                // GetAsync returns the negated HTTP status on failure, so -401 means the
                // credentials were refused. Any other negative code leaves getResult unset on this
                // new Controller, so decoding it throws and the catch reports a connection error.
                if (sc == -401)
                {
                    lblStatus.Text = "Password error";
                    LM.Owner = null;
                    LM.Close();
                    return;
                }
                var Result = Encoding.Default.GetString(tmpCtrl.getResult);
                var Status = JsonConvert.DeserializeObject<ControllerSettings>(Result);
                // The controller reports success in the JSON ErrorCode field; only the string 0
                // counts as connected.
                if (Status.ErrorCode.Equals("0"))
                {
                    lblStatus.Foreground = Brushes.Black;
                    lblStatus.Text = "Controller connected.";
                }
                else
                {
                    lblStatus.Foreground = Brushes.Red;
                    lblStatus.Text = "Connecttion error!";
                }
            }
            catch (Exception)
            {
                // Timeouts, unreachable hosts and unreadable JSON all end here with the same
                // message.
                lblStatus.Foreground = Brushes.Red;
                lblStatus.Text = "Connecttion error!";
            }
            LM.Owner = null;
            LM.Close();
        }

        /// <summary>
        /// 設定連線參數 將ip,port,password寫入設定檔
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void setBtn_Click(object sender, RoutedEventArgs e)
        {
            //檢查IP格式必須是User輸入正確格式
            if (ipTextbox.Background == Brushes.Red)
            {
                // The IP is checked first, so with both boxes red only the IP message is shown and
                // nothing is saved.
                if (MessageBox.Show(this, "IP format is error!!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand) == MessageBoxResult.OK)
                {
                    return;
                }
            }
            //檢查Port格式必須是User輸入正確格式
            else if (portTextbox.Background == Brushes.Red)
            {
                if (MessageBox.Show(this, "Port format is error!!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand) == MessageBoxResult.OK)
                {
                    return;
                }
            }
            else
            {
                // Settings are written only if some value differs from what is stored; otherwise
                // the window just closes. Convert.ToInt32 cannot fail here, because a white port
                // box means the text parsed.
                if (ConnectionSettings.ConnectionIP != ipTextbox.Text.Trim() ||
                 ConnectionSettings.ConnectionPassword != PasswordTextbox.Text.Trim() ||
                 ConnectionSettings.SocketPort != Convert.ToInt32(portTextbox.Text.Trim()) ||
                 ConnectionSettings.IsUploadFile != PeekBtn.IsChecked)
                {
                    #region 檢查輸入參數
                    // An empty or all-space password is refused only when something changed, so an
                    // unchanged form still closes.
                    if (PasswordTextbox.Text.Trim() == "")
                    {
                        if (MessageBox.Show(this, "Password can't be empty!!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand) == MessageBoxResult.OK)
                        {
                            return;
                        }
                    }
                    #endregion
                    //將User輸入的ip,port,password寫入ConnectionSetting 
                    ConnectionSettings.WriteSetting("ConnectionIP", ipTextbox.Text.Trim());
                    // Values go in as trimmed strings, the port and toggle included, and reach
                    // storage only when SaveAllSettings runs.
                    ConnectionSettings.WriteSetting("SocketPort", portTextbox.Text.Trim());
                    ConnectionSettings.WriteSetting("ConnectionPassword", PasswordTextbox.Text.Trim());
                    ConnectionSettings.WriteSetting("IsUploadFile", PeekBtn.IsChecked.ToString());
                    //儲存設定檔
                    ConnectionSettings.SaveAllSettings();
                    // MainWindow gets a new ConnectionSettings object once the save has run.
                    MainWindow.ConnectionSetting = new ConnectionSettings();
                }
                // Close runs after a save or when nothing changed, but not after any of the error
                // messages.
                Close();
            }
        }
        #endregion
    }
}
