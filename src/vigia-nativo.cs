/*
 * Watches an installer process by PID and, once it exits or six hours pass, checks whether a
 * marker file it left behind still exists. If the marker is gone, it stops with nothing to do. If
 * the marker remains, it reads a token and machine name from it, stops the ClickToRun services and
 * kills leftover setup and Office Click-to-Run processes. It then posts a report and deletes the
 * marker. Each step swallows its own errors, so a failed step never stops the later ones.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;

// Vigia nativo da remocao do Office C2R: vigia o PID do instalador, e
// quando ele morre: para o servico ClickToRun, mata o que sobrou, envia o
// relatorio diretamente.

namespace WelmeVia
{
    internal static class Programa
    {
        /// <summary>
        /// Six hours is 6 * 3600 * 1000 = 21,600,000 ms, which still fits in an int for
        /// WaitForExit.
        /// </summary>
        private const int TimeoutHoras = 6;
        /// <summary>
        /// Set in Main before the first Anota call; while null or empty, logging does nothing.
        /// </summary>
        private static string gLog;

        // Args: [0] PID  [1] marcador  [2] log  [3] url do relatorio  [4] versao
        private static int Main(string[] args)
        {
            // Argument errors return 1 without any log line, because gLog is not assigned yet.
            if (args.Length < 5)
            {
                return 1;
            }

            int pid;
            if (!int.TryParse(args[0], out pid))
            {
                return 1;
            }

            string marcador = args[1];
            gLog = args[2];
            string url = args[3];
            string versao = args[4];

            Anota("vigia nativo v" + versao + " iniciado, vigiando o PID " + pid);

            EsperaMorrer(pid);
            Anota("o instalador morreu");

            // The marker's presence is the only signal that cleanup is needed; exit code 0 covers
            // both paths.
            if (!File.Exists(marcador))
            {
                Anota("marcador ausente - saida limpa, nada a fazer");
                return 0;
            }

            string token = "";
            string maquina = "";
            LeMarcador(marcador, out token, out maquina);

            ParaServicoC2R();
            MataProcessosInstalacao();
            Anota("limpeza feita");

            // The report goes out before the marker is deleted, but the marker is deleted even if
            // the report failed.
            Reporta(url, token, maquina, versao);
            TentaApagar(marcador);
            return 0;
        }

        private static void EsperaMorrer(int pid)
        {
            try
            {
                Process p = Process.GetProcessById(pid);
                // If the timeout elapses, the return value is ignored and Main carries on as
                // though the installer had exited.
                p.WaitForExit(TimeoutHoras * 3600 * 1000);
            }
            catch
            {
                // Ja tinha morrido ou nem existia: segue
            }
        }

        private static void LeMarcador(string caminho, out string token, out string maquina)
        {
            token = "";
            maquina = "";
            try
            {
                string[] linhas = File.ReadAllLines(caminho);
                // Line one is the token and line two the machine name; extra lines are ignored and
                // missing lines leave empty strings.
                if (linhas.Length > 0) token = linhas[0].Trim();
                if (linhas.Length > 1) maquina = linhas[1].Trim();
            }
            catch
            {
                // Sem o marcador legivel, segue vazio: o relatorio ainda sai
            }
        }

        private static void ParaServicoC2R()
        {
            try
            {
                foreach (ServiceController s in ServiceController.GetServices())
                {
                    // A case-insensitive prefix match, so every service whose name starts with
                    // ClickToRunSvc is stopped.
                    if (!s.ServiceName.StartsWith("ClickToRunSvc", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    try
                    {
                        // Skips services already stopped or stopping; if the 20 s wait runs out,
                        // the exception is caught below and the loop moves to the next service.
                        if (s.Status != ServiceControllerStatus.Stopped
                            && s.Status != ServiceControllerStatus.StopPending)
                        {
                            s.Stop();
                            s.WaitForStatus(ServiceControllerStatus.Stopped,
                                            TimeSpan.FromSeconds(20));
                        }
                    }
                    catch
                    {
                        // Parar e melhor esforco
                    }
                }
            }
            catch
            {
                // Sem permissao para listar servicos: segue
            }
        }

        private static void MataProcessosInstalacao()
        {
            try
            {
                // LIKE 'setup%.exe' matches names such as setup.exe or setup64.exe; the
                // command-line check below narrows this to runs that reference instalar.xml or
                // remover.xml.
                ManagementObjectSearcher busca = new ManagementObjectSearcher(
                    "SELECT ProcessId, CommandLine FROM Win32_Process " +
                    "WHERE Name LIKE 'setup%.exe'");
                foreach (ManagementObject mo in busca.Get())
                {
                    object cmdObj = mo["CommandLine"];
                    // CommandLine can come back null, for example when access to another process
                    // is denied; treating it as empty makes that process fail the filter.
                    string cmd = (cmdObj == null) ? "" : cmdObj.ToString();
                    if (cmd.IndexOf("instalar.xml", StringComparison.OrdinalIgnoreCase) >= 0
                        || cmd.IndexOf("remover.xml", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        object pidObj = mo["ProcessId"];
                        if (pidObj != null)
                        {
                            // WMI returns ProcessId as an unsigned 32-bit value, so it is
                            // converted before lookup.
                            MataPorId(Convert.ToInt32(pidObj));
                        }
                    }
                }
            }
            catch
            {
                // Melhor esforco: segue
            }

            // These calls sit outside the try, so they run even when the WMI query failed.
            MataPorNome("OfficeClickToRun");
            MataPorNome("OfficeC2RClient");
        }

        private static void MataPorNome(string nomeSemExe)
        {
            try
            {
                // GetProcessesByName expects the name without the .exe extension.
                foreach (Process p in Process.GetProcessesByName(nomeSemExe))
                {
                    MataProcesso(p);
                }
            }
            catch
            {
                // Melhor esforco
            }
        }

        private static void MataPorId(int pid)
        {
            try
            {
                MataProcesso(Process.GetProcessById(pid));
            }
            catch
            {
                // Ja morreu: segue
            }
        }

        private static void MataProcesso(Process p)
        {
            try
            {
                // Kill is followed by a wait of up to 10 s, so the process is likely gone before
                // the next step.
                if (!p.HasExited)
                {
                    p.Kill();
                    p.WaitForExit(10000);
                }
            }
            catch
            {
                // Acesso negado a algum processo: segue
            }
        }

        private static void Reporta(string url, string token, string maquina, string versao)
        {
            if (url == null || url.Length == 0)
            {
                Anota("relatorio desligado (sem url)");
                return;
            }

            try
            {
                // Turns on TLS 1.0 through 1.2 for runtimes whose defaults lack newer protocols;
                // failure leaves the defaults in place.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch
            {
                // Melhor esforco
            }

            try
            {
                NameValueCollection dados = new NameValueCollection();
                dados["token"] = token;
                dados["etapa"] = "fim";
                // This path only runs when the marker outlived the installer, so the report always
                // carries step fim and outcome abandonado.
                dados["desfecho"] = "abandonado";
                dados["odt"] = "994";
                dados["versao"] = versao;
                dados["maquina"] = maquina;

                // A 15 s limit per request keeps a hung server from blocking the watcher's exit.
                using (WebClientComTimeout cli = new WebClientComTimeout(15000))
                {
                    cli.UploadValues(url, "POST", dados);
                }
                Anota("relatorio enviado");
            }
            catch
            {
                // E so relatorio: se falhar, nada quebra
                Anota("relatorio falhou");
            }
        }

        private static void Anota(string msg)
        {
            if (gLog == null || gLog.Length == 0) return;
            try
            {
                File.AppendAllText(gLog, msg + Environment.NewLine);
            }
            catch
            {
                // Log e melhor esforco
            }
        }

        private static void TentaApagar(string caminho)
        {
            try
            {
                // File.Delete does not throw when the file is already gone; lock or permission
                // errors are swallowed.
                File.Delete(caminho);
            }
            catch
            {
                // Marcador teimoso: segue
            }
        }
    }

    // WebClient com prazo: sem isso o relatorio poderia travar a vigia
    internal class WebClientComTimeout : WebClient
    {
        private readonly int _timeoutMs;

        public WebClientComTimeout(int timeoutMs)
        {
            _timeoutMs = timeoutMs;
        }

        /// <summary>
        /// Every request this client creates gets the timeout; Timeout governs synchronous calls
        /// such as UploadValues.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest req = base.GetWebRequest(address);
            if (req != null)
            {
                req.Timeout = _timeoutMs;
            }
            return req;
        }
    }
}
