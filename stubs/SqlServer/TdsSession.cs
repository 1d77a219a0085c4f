// Stand-in for Microsoft SQL Server: one client connection, from pre-login and login to its requests.
using System;
using System.Net.Sockets;
using System.Text;
using Npgsql;

namespace SqlServer
{
    public class TdsSession
    {
        private readonly TcpClient client;
        private readonly Settings settings;
        private TdsStream tds;
        private PgBackend backend;
        private int negotiatedPacketSize;

        public TdsSession(TcpClient client, Settings settings)
        {
            this.client = client;
            this.settings = settings;
        }

        public void Run()
        {
            try
            {
                tds = new TdsStream(client.GetStream());
                while (true)
                {
                    var type = tds.ReadMessage(out var payload);
                    if (type < 0) break;
                    var w = new TdsWriter();
                    switch (type)
                    {
                        case TdsStream.PreLogin:
                            PreLogin(w);
                            break;
                        case TdsStream.Login7:
                            if (!Login(payload, w))
                            {
                                tds.WriteMessage(TdsStream.TabularResult, w.ToArray());
                                return;
                            }

                            break;
                        case TdsStream.Attention:
                            w.Done(0xFD, 0x20, 0, 0);
                            break;
                        default:
                            if (backend == null) return;
                            if ((tds.LastStatus & 0x08) != 0) backend.Reset();
                            var r = new TdsReader(payload);
                            if (type == TdsStream.SqlBatch)
                            {
                                r.SkipAllHeaders();
                                backend.Batch(r.Chars((payload.Length - r.Position) / 2), w);
                            }
                            else if (type == TdsStream.Rpc)
                            {
                                backend.Rpc(r, w);
                            }
                            else if (type == TdsStream.TransactionManager)
                            {
                                backend.TransactionRequest(r, w);
                            }

                            break;
                    }

                    tds.WriteMessage(TdsStream.TabularResult, w.ToArray());
                    if (negotiatedPacketSize > 0) tds.PacketSize = negotiatedPacketSize;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("connection ended: " + ex);
            }
            finally
            {
                backend?.Dispose();
                client.Close();
            }
        }

        /// <summary>Answers with version 14.0, encryption not supported, no instance, no MARS.</summary>
        private static void PreLogin(TdsWriter w)
        {
            var options = new (byte Token, byte[] Data)[]
            {
                (0x00, new byte[] { 14, 0, 0x03, 0xE8, 0, 0 }),
                (0x01, new byte[] { 0x02 }),
                (0x02, new byte[] { 0x00 }),
                (0x03, new byte[0]),
                (0x04, new byte[] { 0x00 })
            };
            var offset = options.Length * 5 + 1;
            foreach (var (token, data) in options)
            {
                w.Byte(token);
                w.Byte((byte)(offset >> 8));
                w.Byte((byte)offset);
                w.Byte((byte)(data.Length >> 8));
                w.Byte((byte)data.Length);
                offset += data.Length;
            }

            w.Byte(0xFF);
            foreach (var (_, data) in options) w.Bytes(data);
        }

        private bool Login(byte[] payload, TdsWriter w)
        {
            var r = new TdsReader(payload);
            r.Position = 8;
            var packetSize = (int)r.UInt();
            string Field(int at)
            {
                r.Position = at;
                var offset = r.UShort();
                var length = r.UShort();
                r.Position = offset;
                return r.Chars(length);
            }

            var user = Field(40);
            r.Position = 44;
            var passwordOffset = r.UShort();
            var passwordLength = r.UShort();
            var password = new byte[passwordLength * 2];
            for (var i = 0; i < password.Length; i++)
            {
                var b = payload[passwordOffset + i] ^ 0xA5;
                password[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
            }

            var database = Field(68);
            if (user != settings.User || Encoding.Unicode.GetString(password) != settings.Password)
            {
                w.Message(18456, 1, 14, string.Format("Login failed for user '{0}'.", user), "SQLSERVER", "", 1);
                w.Done(0xFD, 0x02, 0, 0);
                return false;
            }

            var pg = new NpgsqlConnectionStringBuilder(settings.PgConnectionString);
            if (!string.IsNullOrEmpty(database)) pg.Database = database;
            try
            {
                backend = new PgBackend(pg.ConnectionString);
            }
            catch (Exception ex)
            {
                w.Message(4060, 1, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed. {1}", database, ex.Message), "SQLSERVER", "", 1);
                w.Done(0xFD, 0x02, 0, 0);
                return false;
            }

            w.EnvChange(1, pg.Database, "master");
            w.EnvChange(2, "us_english", "");
            w.EnvChangeBytes(7, TdsType.DefaultCollation, new byte[0]);
            w.LengthToken(0xAD, t =>
            {
                t.Byte(0x01);
                t.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                t.BVarChar("Microsoft SQL Server");
                t.Bytes(new byte[] { 14, 0, 0x03, 0xE8 });
            });
            w.EnvChange(4, packetSize.ToString(), "4096");
            w.Done(0xFD, 0, 0, 0);
            negotiatedPacketSize = packetSize;
            return true;
        }
    }
}
