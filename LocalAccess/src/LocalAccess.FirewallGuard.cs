/*
 * Starts an elevated copy of the running executable with a guard argument and trades line commands
 * with it over a named pipe that only the current user and administrators may open. The guard
 * counts as ready only after the child answers "ready". SetOwner sends an on or off toggle and
 * expects "updated". Dispose sends "stop", closes the pipe and waits briefly for the child. A
 * connection acceptor completes a Wi-Fi Direct request and keeps the peer only while state is
 * "activo" and fewer than eight peers are held.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Windows.Devices.WiFiDirect;

internal static partial class LocalAccess
{
    private sealed partial class FirewallGuard : IDisposable
    {
        public FirewallGuard()
        {
            // phase is set before each step, so its value when an exception escapes shows which
            // stage failed.
            phase = "preparar permiso de Windows";
            // A fresh GUID suffix makes the pipe name unique per guard; the child learns it from
            // its command line.
            string name = "PrintStudioGuard_" + Guid.NewGuid().ToString("N");
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            phase = "crear canal de proteccion";
            // Only one server instance is allowed, so a single client can connect.
            pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                4096, 4096, security);
            try
            {
                // The "runas" verb with shell execute asks Windows for elevation.
                var info = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "--guard " + name)
                {
                    UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
                };
                phase = "solicitar permiso de administrador";
                child = Process.Start(info);
                phase = "esperar permiso de Windows";
                var connect = pipe.BeginWaitForConnection(null, null);
                // The 45-second wait also covers the time the user spends on the elevation prompt.
                if (!connect.AsyncWaitHandle.WaitOne(45000)) throw new TimeoutException("No se confirmo el permiso de Windows.");
                pipe.EndWaitForConnection(connect);
                // UTF-8 without a byte order mark keeps the first command line clean, and
                // AutoFlush sends each line at once.
                writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                reader = new StreamReader(pipe, Encoding.UTF8);
                var reading = reader.ReadLineAsync();
                if (!reading.Wait(15000)) throw new InvalidOperationException("Windows no confirmo la proteccion temporal de la red.");
                if (reading.Result != "ready") throw new InvalidOperationException(reading.Result ?? "No se confirmo la proteccion de la red.");
            }
            catch
            {
                // Dispose copes with a partly built guard, since writer, pipe or child may still
                // be null.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            try { if (writer != null) writer.WriteLine("stop"); } catch { }
            if (pipe != null) { pipe.Dispose(); pipe = null; }
            if (child != null)
            {
                try { child.WaitForExit(5000); } catch { }
                child.Dispose(); child = null;
            }
        }

        /// <summary>
        /// IsAlive is false after Dispose, which sets child to null.
        /// </summary>
        public bool IsAlive { get { return child != null && !child.HasExited; } }

        /// <summary>
        /// Needs a fully constructed guard; a reply other than "updated", or none within 10
        /// seconds, throws.
        /// </summary>
        public void SetOwner(bool enabled)
        {
            writer.WriteLine(enabled ? "owner-on" : "owner-off");
            var reply = reader.ReadLineAsync();
            if (!reply.Wait(10000) || reply.Result != "updated")
                throw new InvalidOperationException("No se pudo cambiar el permiso del editor privado.");
        }
    }

    private sealed class ConnectionAcceptor
    {
        public WiFiDirectConnectionRequest request;

        /// <summary>
        /// Whatever the outcome, the finally block disposes the request and closes the operation.
        /// </summary>
        public void OnDeviceConnected(Windows.Foundation.IAsyncOperation<WiFiDirectDevice> op,
                       Windows.Foundation.AsyncStatus status)
        {
            try
            {
                WiFiDirectDevice peer = op.GetResults();
                if (peer == null) return;
                lock (Gate)
                {
                    // The state check and the limit check share the lock, so a ninth peer is
                    // disposed and not added.
                    if (state != "activo" || peers.Count >= 8) { peer.Dispose(); return; }
                    peers.Add(peer);
                    peer.ConnectionStatusChanged += PeerChanged;
                }
                Emit(false);
            }
            catch (Exception e)
            {
                lock (Gate) error = "No se completo una conexion: " + e.Message;
                Emit(false);
            }
            finally { request.Dispose(); op.Close(); }
        }
    }
}
