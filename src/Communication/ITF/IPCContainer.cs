using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.Models;

namespace MovieMaker.Communication.ITF
{
    /// <summary>
    /// Talks to the media engine over TCP on this machine: one JSON line out, one reply line back.
    /// </summary>
    public class IPCContainer
    {
        private readonly IUserOperateData m_userOperateData;

        public IPCContainer(IUserOperateData in_userOperateData = null)
        {
            m_userOperateData = in_userOperateData;
        }

        public CommandModel BuildCommand(MovieCommand cmd, object content = null, bool isPlayControl = false)
        {
            var command = new CommandModel { IsPlayControl = isPlayControl };
            command.Add(cmd, content);
            return command;
        }

        /// <summary>
        /// Returns the engine's reply, or "" when the engine is closed or does not answer in time.
        /// </summary>
        public string Send(EPort port, CommandModel cmd, int timeout = 30000)
        {
            string json = cmd.ToJson();
            if (cmd.RecodeCommand)
            {
                m_userOperateData?.AddCommandList(json);
            }

            try
            {
                using (var client = new TcpClient())
                {
                    if (!client.ConnectAsync(IPAddress.Loopback, (int)port).Wait(timeout))
                    {
                        return string.Empty;
                    }

                    client.SendTimeout = timeout;
                    client.ReceiveTimeout = timeout;
                    using (var stream = client.GetStream())
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        byte[] request = Encoding.UTF8.GetBytes(json + "\n");
                        stream.Write(request, 0, request.Length);
                        return reader.ReadLine() ?? string.Empty;
                    }
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Sends in the background; onReply always runs, with "" on failure.
        /// </summary>
        public void SendAsync(EPort port, CommandModel cmd, Action<string> onReply)
        {
            Task.Run(() =>
            {
                string reply = string.Empty;
                try
                {
                    reply = Send(port, cmd);
                }
                finally
                {
                    onReply?.Invoke(reply);
                }
            });
        }

        public bool IsClosed(EPort port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    return !client.ConnectAsync(IPAddress.Loopback, (int)port).Wait(3000);
                }
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}
