/*
 * Command-line entry for the server process. It parses the arguments, then either prints the rule
 * audit and exits, runs a single room server, or by default runs the lobby. The room and lobby
 * paths both call Tick in a loop with a 10 ms sleep until Ctrl+C. Each prints a status line only
 * when it changes and disposes its server on exit.
 */
using System;
using System.Threading;
using DorraVel.Core;
using DorraVel.Net;

namespace DorraVel.Server
{
    /// <summary>
    /// 专用服务端（Server/Host）：默认跑大厅和它的房间；room = 直启用的单个对局服；audit = 打印规则审计报告。
    /// 用法：Server [room|audit] [--port N] --secret S [--mode dev|jwt]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string what = "lobby";
            int port = LobbyServer.DefaultPort;
            string secret = null;
            TicketMode mode = TicketMode.DevHmac;
            for (int i = 0; i < args.Length; i++)
            {
                // Flags may come in any order, and later ones overwrite earlier ones. Any --mode
                // value other than jwt selects dev HMAC tickets. A flag with no value after it
                // falls to the unknown-argument branch.
                if (args[i] == "room" || args[i] == "audit") what = args[i];
                else if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else if (args[i] == "--secret" && i + 1 < args.Length) secret = args[++i];
                else if (args[i] == "--mode" && i + 1 < args.Length) mode = args[++i] == "jwt" ? TicketMode.Jwt : TicketMode.DevHmac;
                else { Console.Error.WriteLine("未知参数：" + args[i]); return Usage(); }
            }
            if (what == "audit")
            {
                Console.WriteLine(RuleAudit.Dump());
                return 0;
            }
            // Audit needs no secret, but both servers refuse to start without one and print usage
            // with exit code 2.
            if (string.IsNullOrEmpty(secret)) return Usage();

            bool running = true;
            // Cancelling the event keeps the process alive, so the loop can end normally and
            // Dispose runs.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; running = false; };
            string last = null;
            if (what == "room")
            {
                MatchServer room = ServerHost.CreateRoom(port, secret, mode);
                Console.WriteLine("[房间] 端口 " + port + " · 票据 " + mode + " · Ctrl+C 退出");
                while (running)
                {
                    room.Tick();
                    string now = "在座 " + room.HumanCount + "/" + MatchServer.MaxSeats + (room.Running ? " 进行中" : " 等待");
                    if (now != last) { Console.WriteLine("[房间] " + now); last = now; }
                    Thread.Sleep(10);
                }
                room.Dispose();
                return 0;
            }
            LobbyServer lobby = ServerHost.CreateLobby(port, secret, mode);
            Console.WriteLine("[大厅] 端口 " + port + " · 房间端口从 " + LobbyServer.BaseRoomPort + " 起 · 票据 " + mode + " · Ctrl+C 退出");
            while (running)
            {
                lobby.Tick();
                string now = lobby.Describe();
                if (now != last) { Console.WriteLine("[大厅] " + now); last = now; }
                Thread.Sleep(10);
            }
            lobby.Dispose();
            return 0;
        }

        private static int Usage()
        {
            Console.Error.WriteLine("用法：Server [room|audit] [--port N] --secret S [--mode dev|jwt]");
            return 2;
        }
    }
}
