// Stand-in SMTP server for MailMigrator's tests and tries, so that no mail transfer agent has to be
// set up for their accounts. It listens on 127.0.0.1 and delivers each message into new/ of the
// account's maildir, where dovecot then serves it.
//   mono SmtpServer.exe DIR [PORT]    DIR: passwd (user@domain:{PLAIN}password) and mail/<account>/
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SmtpServer
{
    class Program
    {
        static string s_dir;

        static void Main(string[] args)
        {
            s_dir = args[0];
            TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 10025);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// The account of the passwd file that the address names, or null.
        /// </summary>
        static string FindAccount(string address)
        {
            address = address.Trim().Trim('<', '>');
            return File.ReadAllLines(Path.Combine(s_dir, "passwd"))
                .Select(line => line.Split(':')[0])
                .FirstOrDefault(account => account.Length > 0 && string.Equals(account, address, StringComparison.OrdinalIgnoreCase));
        }

        static void Serve(TcpClient client)
        {
            using (client)
            using (Stream stream = client.GetStream())
            {
                Action<string> reply = text => { byte[] b = Encoding.ASCII.GetBytes(text + "\r\n"); stream.Write(b, 0, b.Length); };
                List<string> recipients = new List<string>();
                reply("220 localhost SMTP stand-in ready");
                byte[] line;
                while ((line = ReadLine(stream)) != null)
                {
                    string command = Encoding.ASCII.GetString(line);
                    string verb = command.Split(' ')[0].ToUpperInvariant();
                    string argument = command.Length > verb.Length ? command.Substring(verb.Length + 1) : "";
                    // HELO, EHLO and MAIL get 250 with no check of their argument or order, and
                    // RCPT below works without a prior MAIL. An RFC 5321 server answers RCPT
                    // before MAIL with 503.
                    if (verb == "HELO" || verb == "EHLO" || verb == "NOOP" || verb == "MAIL")
                    {
                        reply("250 OK");
                    }
                    else if (verb == "RSET")
                    {
                        recipients.Clear();
                        reply("250 OK");
                    }
                    else if (verb == "VRFY" || verb == "RCPT")
                    {
                        // VRFY gets 250 only for an address listed in passwd; RFC 5321 also lets a
                        // server answer 252 without checking.
                        string account = FindAccount(verb == "RCPT" ? argument.Substring(argument.IndexOf(':') + 1) : argument);
                        if (account == null)
                        {
                            reply("550 No such user");
                        }
                        else
                        {
                            if (verb == "RCPT") recipients.Add(account);
                            reply("250 <" + account + ">");
                        }
                    }
                    else if (verb == "DATA")
                    {
                        if (recipients.Count == 0)
                        {
                            reply("503 No recipients");
                            continue;
                        }
                        reply("354 End data with <CR><LF>.<CR><LF>");
                        MemoryStream message = new MemoryStream();
                        while ((line = ReadLine(stream)) != null && !(line.Length == 1 && line[0] == '.'))
                        {
                            int skip = line.Length > 0 && line[0] == '.' ? 1 : 0;
                            message.Write(line, skip, line.Length - skip);
                            message.WriteByte((byte)'\n');
                        }
                        foreach (string account in recipients) Deliver(account, message.ToArray());
                        recipients.Clear();
                        reply("250 OK delivered");
                    }
                    else if (verb == "QUIT")
                    {
                        reply("221 Bye");
                        return;
                    }
                    else
                    {
                        reply("502 Command not implemented");
                    }
                }
            }
        }

        /// <summary>
        /// Writes the message into tmp/ and moves it into new/, as maildir delivery goes.
        /// </summary>
        static void Deliver(string account, byte[] message)
        {
            string maildir = Path.Combine(Path.Combine(s_dir, "mail"), account);
            foreach (string sub in new[] { "cur", "new", "tmp" }) Directory.CreateDirectory(Path.Combine(maildir, sub));
            string name = DateTime.UtcNow.Ticks + "." + Guid.NewGuid().ToString("N") + ".smtp";
            File.WriteAllBytes(Path.Combine(maildir, "tmp", name), message);
            File.Move(Path.Combine(maildir, "tmp", name), Path.Combine(maildir, "new", name));
        }

        /// <summary>
        /// One line without its CR LF, or null when the client has closed the connection.
        /// </summary>
        static byte[] ReadLine(Stream stream)
        {
            MemoryStream line = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b == '\n')
                {
                    byte[] bytes = line.ToArray();
                    int length = bytes.Length > 0 && bytes[bytes.Length - 1] == '\r' ? bytes.Length - 1 : bytes.Length;
                    return bytes.Take(length).ToArray();
                }
                line.WriteByte((byte)b);
            }
            return null;
        }
    }
}
