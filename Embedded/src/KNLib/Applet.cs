/*
 * Starts a Java helper process from a jar with javaw and talks to it through the helper's
 * redirected standard input and output. Either constructor shows a splash window for three seconds
 * on a separate thread while the helper starts. Parse sends a request frame of one action byte, a
 * four-byte big-endian length and the payload. It then reads back a length-prefixed reply, holding
 * a lock so that concurrent calls do not interleave frames.
 */
using System;
using System.Threading;
using System.IO;
using System.Windows.Forms;

namespace KNLib
{
    public sealed class Applet
    {
        object locker;
        Stream helperInput;
        Stream helperOutput;

        public Applet()
        {
            // The name is relative, so the jar is checked for and written in the current working
            // directory.
            string fileName = @"KN_APPLET.jar";
            // An existing file is reused as it is; the embedded bytes are written only when the
            // file is missing.
            if (!File.Exists(fileName))
            {
                byte[] applet = Embedded.AppResources.applet;
                try
                {
                    File.WriteAllBytes(fileName, applet);
                }
                catch (IOException)
                {
                    // A partial jar would be reused by the next start.
                    File.Delete(fileName);
                    throw;
                }
            }
            new Thread(new ThreadStart(this.ShowSplash)).Start();
            System.Diagnostics.Process proc = new System.Diagnostics.Process();
            proc.StartInfo.FileName = @"javaw";
            proc.StartInfo.Arguments = @"-jar " + fileName + @" --embedded";
            proc.StartInfo.RedirectStandardInput = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.UseShellExecute = false;

            proc.Start();
            this.helperInput = proc.StandardInput.BaseStream;
            this.helperOutput = proc.StandardOutput.BaseStream;
            this.locker = new object();
        }

        public Applet(string appletPath) //can be used as an entry for a user defined jar
        {
            // A missing jar shows an error box and ends the whole process with exit code 1 instead
            // of throwing.
            if (!File.Exists(appletPath))
            {
                MessageBox.Show("Did you mess something up \nKN_APPLET.jar was not found\nIs it located in the right place?", "Jollyfox", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(1);
            }

            new Thread(new ThreadStart(this.ShowSplash)).Start();
            System.Diagnostics.Process proc = new System.Diagnostics.Process();
            proc.StartInfo.FileName = @"javaw";
            proc.StartInfo.Arguments = @"-jar " + "\"" + appletPath + "\"" + @" --embedded";
            proc.StartInfo.RedirectStandardInput = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.UseShellExecute = false;

            proc.Start();
            this.helperInput = proc.StandardInput.BaseStream;
            this.helperOutput = proc.StandardOutput.BaseStream;
            this.locker = new object();
        }


        private void ShowSplash()
        {
            Splash splash = new Splash();
            splash.Show();
            // No message loop runs on this thread, so the form is painted once here.
            splash.Refresh();
            // The splash stays up for three seconds however long the helper takes to start.
            Thread.Sleep(3000);
            splash.Dispose();
        }

        public byte[] Parse(byte action, byte[] buffer)
        {
            // The lock keeps each request paired with its own reply when several threads call
            // Parse.
            lock (this.locker)
            {
                this.helperInput.WriteByte(action);
                this.WriteInt32(buffer.Length);
                this.helperInput.Write(buffer, 0, buffer.Length);
                this.helperInput.Flush();
                // This blocks until the helper sends the four-byte reply length and then that many
                // bytes.
                return this.ReadBytes(this.ReadInt32());
            }
        }
        private void WriteInt32(int value)
        {
            for (int i = 0; i < 4; i++)
            {
                // The value is written big-endian, so 0x01020304 goes out as bytes 01, 02, 03, 04.
                this.helperInput.WriteByte((byte)((value >> (3 - i) * 8) & 255));
            }
        }
        private int ReadInt32()
        {
            int result = 0;
            for (int i = 0; i < 4; i++)
            {
                // This rebuilds the big-endian value; for example, bytes 00 00 01 00 give 256.
                result += this.ReadByte() << ((3 - i) * 8);
            }
            return result;
        }
        private byte[] ReadBytes(int length)
        {
            // A negative length makes this allocation throw.
            byte[] buffer = new byte[length];
            for (int i = 0; i < length; i++)
            {
                buffer[i] = (byte)this.ReadByte();
            }
            return buffer;
        }
        /// <summary>
        /// Throws when the helper has closed its output, so a cut-off reply is not read as data.
        /// </summary>
        private int ReadByte()
        {
            int value = this.helperOutput.ReadByte();
            if (value == -1)
            {
                throw new EndOfStreamException();
            }
            return value;
        }
    }
}
