/*
 * Wraps one SSH.NET SCP client and one SFTP client, both built from the same host, port and
 * credentials. File transfers go through SCP, while listing and deleting go through SFTP. Callers
 * must call Connect before any transfer or directory call, and Disconnect afterwards. Connection
 * and transfer failures are rethrown as a plain Exception that carries only the original message,
 * while listing and deleting let errors through unwrapped.
 */
using Renci.SshNet;
using Renci.SshNet.Sftp;
using System;
using System.Collections.Generic;

namespace sshCmd
{
    public class SCPOperation
    {
        /// <summary>
        /// Used by Put and Get.
        /// </summary>
        ScpClient ssh;
        /// <summary>
        /// Used by GetListDirectory and DeleteDirectory.
        /// </summary>
        SftpClient sftp;
        /// <summary>
        /// Reports only the SCP client's state; Connect also connects the SFTP client when it is
        /// not connected.
        /// </summary>
        public bool Connected
        {
            get
            {
                return ssh.IsConnected;
            }
        }
        /// <summary>
        /// 構造方法
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <param name="user"></param>
        /// <param name="pwd"></param>
        public SCPOperation(string ip, string port, string user, string pwd)
        {
            //創建實例
            this.ssh = new ScpClient(ip, int.Parse(port), user, pwd);
            // int.Parse throws on a non-numeric port such as "22a", so neither client is created
            // when the port is bad.
            this.sftp = new SftpClient(ip, int.Parse(port), user, pwd);
        }
        /// <summary>
        ///連接
        /// </summary>
        /// <returns></returns>
        public bool Connect()
        {
            try
            {
                // Each client is connected only when it is not already connected, so calling
                // Connect twice does not reconnect either one.
                if (!this.Connected)
                {
                    ssh.Connect();
                }
                if (!sftp.IsConnected)
                {
                    sftp.Connect();
                }
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception($"連接SFTP失敗，原因：{ex.Message}");
            }
        }
        /// <summary>
        ///斷開
        /// </summary>
        /// <returns></returns>
        public bool Disconnect()
        {
            try
            {
                // The SFTP client is disconnected only inside this check, so when the SCP client
                // is already down the SFTP client is left as it is.
                if (ssh != null && this.Connected)
                {
                    ssh.Disconnect();
                    sftp.Disconnect();
                }
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception($"斷開SFTP失敗，原因：{ex.Message}");
            }
        }
        /// <summary>
        /// 上傳本地文件上SFTP
        /// </summary>
        /// <param name="localPath">本地文件路徑</param>
        /// <param name="remotePath">遠程文件路徑</param>
        /// <returns></returns>
        public int Put(string localPath, string remotePath)
        {
            try
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(localPath);
                // Uploads the single local file to remotePath. The method returns 1 only on
                // success, because any failure throws instead.
                ssh.Upload(fi, remotePath);
                return 1;
            }
            catch (Exception ex)
            {
                throw new Exception($"SFTP文件上傳失敗，原因：{ex.Message}");
            }
        }
        /// <summary>
        /// 獲取SFTP上文件到本地
        /// </summary>
        /// <param name="remotePath">遠程文件路徑</param>
        /// <param name="localPath">本地文件路徑</param>
        public void Get(string remotePath, string localPath)
        {
            try
            {
                System.IO.DirectoryInfo fi = new System.IO.DirectoryInfo(localPath);
                // localPath is passed as a directory, so the remote path is downloaded into that
                // local folder.
                ssh.Download(remotePath, fi);
            }
            catch (Exception ex)
            {
                throw new Exception($"SFTP文件獲取失敗，原因：{ex.Message}");
            }
        }
        /// <summary>
        /// 列出指定目錄下文件列表
        /// </summary>
        /// <param name="dirName">文件路徑</param>
        /// <returns>返回List列表</returns>
        public List<string> GetListDirectory(string dirName)
        {
            List<string> lst = new List<string>();

            var fileList = sftp.ListDirectory(dirName);
            foreach (var item in fileList)
            {
                // Skips the "." and ".." entries that the server may list.
                if (item.Name == "." || item.Name == "..")
                {
                    continue;
                }
                else if (!item.IsDirectory)
                {
                    // Only files are added, each by its full remote path. Subfolders are not
                    // searched, so an empty directory or one holding only folders gives an empty
                    // list.
                    lst.Add(item.FullName);
                }
            }
            return lst;
        }
        /// <summary>
        /// 刪除指定目錄下指定的文件夾和文件
        /// </summary>
        /// <param name="path"></param>
        public void DeleteDirectory(string path)
        {
            var fileList = sftp.ListDirectory(path);
            foreach (SftpFile file in fileList)
            {
                if (file.Name != "." && file.Name != "..")
                {
                    // Only non-directory entries whose name contains ".talsalia" are deleted, and
                    // other files, subfolders and the folder itself remain. For example,
                    // "a.talsalia.log" is removed and "a.txt" is kept.
                    if(file.Name.Contains(".talsalia")) { 
                        if (!file.IsDirectory)
                        {
                            sftp.DeleteFile(file.FullName);
                        }
                    }                                  
                }
            }
        }
    }

}
