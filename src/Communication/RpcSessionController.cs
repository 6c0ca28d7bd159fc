/*
 * Tracks RPC client sessions and which one of them is currently active, with at most one active at
 * a time. AssignedSessionId registers a new connection under a random id and sends that id to the
 * client, and ClientActivate later claims the active slot for a registered id. The
 * CheckIsActiveClientClose overloads remove a session, by id or by its completion task, and free
 * the slot, while WaitToDisconnectTasks hands out the session tasks for a caller to await. The
 * session list and the active id are shared state changed under _lockConnect, and -1 in
 * _activeSessionID means no session is active.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

using TestKit;
namespace Norvilin.Robobase.Component.Communication
{
    public class RpcSessionController
    {
        private readonly object _lockConnect = new object();
        /// <summary>
        /// -1 marks that no session is active; NextSessionId never yields a negative id, so a real
        /// id cannot collide with the marker.
        /// </summary>
        public int _activeSessionID = -1;

        private readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();

        /// <summary>
        /// Each entry pairs a session's completion task with its id and client address; lookups use
        /// FirstOrDefault, whose default tuple (null task, id 0, null address) stands for not
        /// found.
        /// </summary>
        private readonly System.Collections.Generic.List<(Task task, int id, IPAddress clientIp)> _sessionList =
            new System.Collections.Generic.List<(Task task, int id, IPAddress clientIp)>();

        private Task<TcpClient> _clientConnectTask;

        /// <summary>
        /// Returns false when no sessions are registered; closeTask is filled with a snapshot list
        /// in either case, so it is empty then.
        /// </summary>
        public bool WaitToDisconnectTasks(
            out System.Collections.Generic.List<Task> closeTask)
        {
            closeTask = _sessionList.Select(s => s.task).ToList();
            if (_sessionList.Count == 0) return false;
            return true;
        }

        public void AssignedSessionId(TcpClient client, Task rpcComplete)
        {
            var clientStream = client.GetStream();
            // A connection without an IP endpoint is neither registered nor sent an id.
            if (!(client.Client.RemoteEndPoint is IPEndPoint remoteIpEndPoint)) return;


            var sessionId = NextSessionId();
            var clientIp = remoteIpEndPoint.Address;
            lock (_lockConnect)
            {
                _sessionList.Add((rpcComplete, sessionId, clientIp));
            }
            using (var binaryWriter = new BinaryWriter(clientStream, Encoding.UTF8, true))
            {
                // The session is recorded before its id goes to the client as a 4-byte integer,
                // so a Start that follows the id at once finds it.
                binaryWriter.Write(sessionId);
            }
        }

        private int NextSessionId()
        {
            var bytes = new byte[4];
            _random.GetBytes(bytes);
            // Masking with int.MaxValue clears the sign bit, giving 0 to 2147483647; for example
            // random bytes FF FF FF FF read as -1 and become 2147483647.
            return BitConverter.ToInt32(bytes, 0) & int.MaxValue;
        }

        public bool IsActivateClient(int id)
        {
            return _activeSessionID == id;
        }

        /// <summary>
        /// Closes only when id is the active one: the entry is removed and the slot freed; a
        /// registered but inactive id is left in place and false is returned.
        /// </summary>
        public bool CheckIsActiveClientClose(int id)
        {
            var isClose = false;
            lock(_lockConnect)
            {
                if (_activeSessionID != -1 && id == _activeSessionID)
                {
                    var session =
                        _sessionList.FirstOrDefault(s => s.id == id);
                    var (task, clientId, clientIp) = session;
                    if (task != null || clientId != 0 || clientIp != null)
                    {
                        _activeSessionID = -1;
                        _sessionList.Remove(session);
                        isClose = true;
                    }
                }
            }

            return isClose;
        }

        /// <summary>
        /// Removes whichever session owns completeTask, active or not, but returns true only when
        /// that session was the active one and the slot was freed.
        /// </summary>
        public bool CheckIsActiveClientClose(Task completeTask)
        {
            var isClose = false;
            
            lock (_lockConnect)
            {
                var session =
                    _sessionList.FirstOrDefault(s => s.task == completeTask);
                var (task, id, clientIp) = session;
                if (task != null || id != 0 || clientIp != null)
                {
                    if (id == _activeSessionID)
                    {
                        _activeSessionID = -1;
                        isClose = true;
                    }
                    _sessionList.Remove(session);
                }
            }

            return isClose;
        }

        public IPAddress GetActivateClientIp()
        {
            var client = new IPAddress(0);
            lock (_lockConnect)
            {
                if (_activeSessionID != -1)
                {
                    var (task, clientId, clientIp) =
                        _sessionList.FirstOrDefault(session => session.id == _activeSessionID);
                    if (task != null || clientId != 0 || clientIp != null)
                    {
                        client = clientIp;
                    }
                }
            }

            return client;
        }

        /// <summary>
        /// Succeeds only when no session is active and id is registered; a second client cannot
        /// take the slot until a close frees it.
        /// </summary>
        public bool ClientActivate(int id)
        {
            var isActivate = false;
            lock (_lockConnect)
            {
                Logger.Trace($"Active Session id:{_activeSessionID}");
                if (_activeSessionID == -1)
                {
                    var idTask =
                        _sessionList.FirstOrDefault(session => session.id == id);
                    Logger.Trace($"Find session:{idTask}");
                    if (idTask.task != null || idTask.id != 0 || idTask.clientIp != null)
                    {
                        _activeSessionID = id;
                        isActivate = true;
                        Logger.Trace("Activate session!");
                    }
                }
            }

            Logger.Trace($"Active Session id:{_activeSessionID} ,IsActivate:{isActivate}!");
            return isActivate;
        }
    }
}
