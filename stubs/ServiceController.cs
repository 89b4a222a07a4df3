using System;
using System.IO;
using System.Threading;

// Substituto do gerenciador de servicos do Windows, compilado so fora do Windows
// (la entra o pacote System.ServiceProcess.ServiceController). Os servicos sao os
// arquivos da pasta da variavel VIGIA_SERVICOS: o nome do arquivo e o nome do
// servico, o texto e o estado (Running, StopPending, Stopped). Sem a variavel nao
// ha servicos.

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped,
        StopPending,
        Running
    }

    public class ServiceController
    {
        private readonly string _arquivo;

        private ServiceController(string arquivo)
        {
            _arquivo = arquivo;
        }

        public static ServiceController[] GetServices()
        {
            string pasta = Environment.GetEnvironmentVariable("VIGIA_SERVICOS");
            if (pasta == null || pasta.Length == 0)
            {
                return new ServiceController[0];
            }

            string[] arquivos = Directory.GetFiles(pasta);
            ServiceController[] servicos = new ServiceController[arquivos.Length];
            for (int i = 0; i < arquivos.Length; i++)
            {
                servicos[i] = new ServiceController(arquivos[i]);
            }
            return servicos;
        }

        public string ServiceName
        {
            get { return Path.GetFileName(_arquivo); }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus),
                                                           File.ReadAllText(_arquivo).Trim());
            }
        }

        public void Stop()
        {
            File.WriteAllText(_arquivo, ServiceControllerStatus.Stopped.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desejado, TimeSpan prazo)
        {
            DateTime limite = DateTime.UtcNow + prazo;
            while (Status != desejado)
            {
                if (DateTime.UtcNow >= limite)
                {
                    throw new TimeoutException("servico " + ServiceName + " nao chegou a " + desejado);
                }
                Thread.Sleep(250);
            }
        }
    }
}
