/*
 * Runs the built vigia-nativo.dll as a child process, giving it the arguments PID, marker path,
 * log path, report URL and version in that order. Each test then checks the exit code, the log
 * lines, whether the marker file is gone, and what happened to the fake services and helper
 * processes. Helpers started through Inicia are recorded so Dispose can kill them before the
 * temporary folder is deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Roda o vigia-nativo.dll construido com dotnet, sobre arquivos de uma pasta temporaria
// (fora do Windows, com os substitutos de stubs/).

namespace WelmeVia.Testes
{
    public class VigiaTestes : IDisposable
    {
        private readonly string _pasta;
        private readonly string _marcador;
        private readonly string _log;
        private readonly List<Process> _iniciados = new List<Process>();

        public VigiaTestes()
        {
            // A new Guid-named folder per test instance keeps the marker, log and service files of
            // different tests apart.
            _pasta = Path.Combine(Path.GetTempPath(), "vigia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_pasta);
            _marcador = Path.Combine(_pasta, "marcador");
            _log = Path.Combine(_pasta, "log");
        }

        /// <summary>
        /// Kills the helpers before deleting the folder recursively, and ignores any failure to
        /// kill or wait, so one finished helper does not stop the cleanup.
        /// </summary>
        public void Dispose()
        {
            foreach (Process p in _iniciados)
            {
                try
                {
                    p.Kill();
                    p.WaitForExit(5000);
                }
                catch
                {
                    // Ja tinha morrido
                }
            }
            Directory.Delete(_pasta, true);
        }

        /// <summary>
        /// ArgumentList passes each string as its own argument without quoting, so an empty report
        /// URL still arrives at the vigia as an empty argument.
        /// </summary>
        private static ProcessStartInfo Comando(string arquivo, string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(arquivo);
            foreach (string a in args)
            {
                info.ArgumentList.Add(a);
            }
            info.UseShellExecute = false;
            return info;
        }

        private Process Inicia(string arquivo, params string[] args)
        {
            ProcessStartInfo info = Comando(arquivo, args);
            // cat fica lendo a entrada enquanto o teste a segura aberta
            info.RedirectStandardInput = true;
            // Standard output is redirected so a test can read the lines that the report server
            // prints.
            info.RedirectStandardOutput = true;
            Process p = Process.Start(info);
            _iniciados.Add(p);
            return p;
        }

        private int Roda(string servicos, params string[] args)
        {
            ProcessStartInfo info = Comando("dotnet", args);
            // The dll path goes in front so the test's arguments follow it unchanged.
            info.ArgumentList.Insert(0, Path.Combine(AppContext.BaseDirectory, "vigia-nativo.dll"));
            // Removes any VIGIA_SERVICOS inherited from the test's own environment, so passing
            // null really means no services.
            info.Environment.Remove("VIGIA_SERVICOS");
            if (servicos != null)
            {
                info.Environment["VIGIA_SERVICOS"] = servicos;
            }
            using (Process p = Process.Start(info))
            {
                // A run still going after 60 seconds fails the test.
                Assert.True(p.WaitForExit(60000), "a vigia nao terminou");
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Returns the id of a process that has already exited, so the vigia finds its installer
        /// gone at once.
        /// </summary>
        private static int PidMorto()
        {
            using (Process p = Process.Start("true"))
            {
                p.WaitForExit();
                return p.Id;
            }
        }

        private static int PortaLivre()
        {
            // Port 0 lets the system pick a free port, and stopping the listener frees it again,
            // either for the server to bind or for nothing to answer.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return porta;
        }

        private static string Le(string pasta, string nome)
        {
            return File.ReadAllText(Path.Combine(pasta, nome));
        }

        private string[] Log()
        {
            return File.ReadAllLines(_log);
        }

        [Fact]
        public void ArgumentosRuinsSaemComUmSemLog()
        {
            File.WriteAllText(_marcador, "t\nm\n");
            // Only four arguments, with the version missing, give exit code 1.
            Assert.Equal(1, Roda(null, "123", _marcador, _log, ""));
            // A non-numeric PID also gives 1.
            Assert.Equal(1, Roda(null, "abc", _marcador, _log, "", "1"));
            // No log file means both runs were rejected before anything was logged.
            Assert.False(File.Exists(_log));
        }

        [Fact]
        public void MarcadorAusenteSaiLimpoDepoisDoInstalador()
        {
            // sleep stays alive for two seconds as the installer, and no marker is written.
            Process instalador = Inicia("sleep", "2");

            Assert.Equal(0, Roda(null, instalador.Id.ToString(), _marcador, _log, "", "7.1"));

            // The vigia must have waited for the installer to exit before it returned.
            Assert.True(instalador.HasExited);
            Assert.Equal(new string[]
            {
                "vigia nativo v7.1 iniciado, vigiando o PID " + instalador.Id,
                "o instalador morreu",
                "marcador ausente - saida limpa, nada a fazer"
            }, Log());
        }

        [Fact]
        public void TrabalhoAbandonadoParaServicoEMataProcessos()
        {
            string servicos = Path.Combine(_pasta, "servicos");
            Directory.CreateDirectory(servicos);
            // Service names should match regardless of case, so both ClickToRunSvc files are
            // expected to end as Stopped. The StopPending one and Spooler are expected to be left
            // untouched.
            File.WriteAllText(Path.Combine(servicos, "ClickToRunSvc"), "Running");
            File.WriteAllText(Path.Combine(servicos, "clicktorunsvc2"), "Running");
            File.WriteAllText(Path.Combine(servicos, "ClickToRunSvcParando"), "StopPending");
            File.WriteAllText(Path.Combine(servicos, "Spooler"), "Running");
            string setup = Path.Combine(_pasta, "setup.exe");
            string c2r = Path.Combine(_pasta, "OfficeClickToRun");
            // Copies of cat take on the process names the vigia looks for. With "-" each copy
            // reads its standard input, which Inicia keeps open, so the copy stays alive until it
            // is killed.
            File.Copy("/bin/cat", setup);
            File.Copy("/bin/cat", c2r);
            Process instalar = Inicia(setup, "-", "/configure", "instalar.xml");
            Process remover = Inicia(setup, "-", "/configure", "remover.xml");
            Process outro = Inicia(setup, "-", "/configure", "outro.xml");
            Process cliente = Inicia(c2r, "-");
            File.WriteAllText(_marcador, "t\nm\n");

            Assert.Equal(0, Roda(servicos, PidMorto().ToString(), _marcador, _log, "", "1"));

            Assert.Equal("Stopped", Le(servicos, "ClickToRunSvc"));
            Assert.Equal("Stopped", Le(servicos, "clicktorunsvc2"));
            Assert.Equal("StopPending", Le(servicos, "ClickToRunSvcParando"));
            Assert.Equal("Running", Le(servicos, "Spooler"));
            Assert.True(instalar.WaitForExit(5000));
            Assert.True(remover.WaitForExit(5000));
            Assert.True(cliente.WaitForExit(5000));
            // Only the setups running instalar.xml or remover.xml are expected to die.
            Assert.False(outro.HasExited);
            Assert.Contains("limpeza feita", Log());
            Assert.False(File.Exists(_marcador));
        }

        // O relatorio do trabalho abandonado
        [Fact]
        public void RelatorioChegaAoServidorComTokenMaquinaEVersao()
        {
            string url = "http://127.0.0.1:" + PortaLivre() + "/";
            Process servidor = Inicia("dotnet", Path.Combine(AppContext.BaseDirectory, "relatorio.dll"), url);
            // Waiting for this line ensures the server is listening before the vigia sends its
            // POST.
            Assert.StartsWith("escutando em", servidor.StandardOutput.ReadLine());
            // The first line of the marker becomes the token and the second the machine, as the
            // expected report line shows.
            File.WriteAllText(_marcador, "tok-9\nPC-7\n");

            Assert.Equal(0, Roda(null, PidMorto().ToString(), _marcador, _log, url, "3.2"));

            // The server prints the form fields in the order they were received.
            Assert.Equal("token=tok-9 etapa=fim desfecho=abandonado odt=994 versao=3.2 maquina=PC-7",
                         servidor.StandardOutput.ReadLine());
            Assert.Contains("relatorio enviado", Log());
            Assert.False(File.Exists(_marcador));
        }

        [Fact]
        public void RelatorioSemUrlOuSemServidorNaoSaiEMarcadorSomeAssimMesmo()
        {
            File.WriteAllText(_marcador, "tok\n");
            Assert.Equal(0, Roda(null, PidMorto().ToString(), _marcador, _log, "", "1"));
            Assert.Contains("relatorio desligado (sem url)", Log());
            Assert.DoesNotContain("relatorio falhou", Log());

            // Deleting the log keeps lines from the first run out of the second run's assertions.
            File.Delete(_log);
            File.WriteAllText(_marcador, "tok\n");
            // Nothing listens on this port, so the report fails, yet the exit code is still 0 and
            // the marker is still removed.
            string url = "http://127.0.0.1:" + PortaLivre() + "/";
            Assert.Equal(0, Roda(null, PidMorto().ToString(), _marcador, _log, url, "1"));
            Assert.Contains("relatorio falhou", Log());
            Assert.False(File.Exists(_marcador));
        }
    }
}
