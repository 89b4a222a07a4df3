using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

// Substituto do WMI, compilado so fora do Windows (la entra o pacote
// System.Management). Responde a consulta "... FROM Win32_Process WHERE Name LIKE
// '<padrao>'" com os processos desta maquina lidos de /proc: o nome de
// /proc/<pid>/comm, a linha de comando de /proc/<pid>/cmdline (null quando nao se
// le) e o ProcessId, que e o PID.

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string _consulta;

        public ManagementObjectSearcher(string consulta)
        {
            _consulta = consulta;
        }

        public ManagementObject[] Get()
        {
            Match m = Regex.Match(_consulta,
                @"FROM\s+Win32_Process\s+WHERE\s+Name\s+LIKE\s+'([^']*)'",
                RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                throw new NotSupportedException("consulta nao suportada: " + _consulta);
            }

            // LIKE do WMI: % e qualquer sequencia, _ e um caractere, sem caixa
            string padrao = "^" + Regex.Escape(m.Groups[1].Value)
                .Replace("%", ".*").Replace("_", ".") + "$";

            List<ManagementObject> achados = new List<ManagementObject>();
            foreach (string pasta in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(pasta), out pid))
                {
                    continue;
                }
                try
                {
                    string nome = File.ReadAllText(Path.Combine(pasta, "comm")).TrimEnd('\n');
                    if (Regex.IsMatch(nome, padrao, RegexOptions.IgnoreCase))
                    {
                        achados.Add(new ManagementObject(pid, LeLinhaDeComando(pasta)));
                    }
                }
                catch
                {
                    // O processo acabou durante a leitura: segue
                }
            }
            return achados.ToArray();
        }

        private static string LeLinhaDeComando(string pasta)
        {
            try
            {
                return File.ReadAllText(Path.Combine(pasta, "cmdline")).Replace('\0', ' ').TrimEnd();
            }
            catch
            {
                return null;
            }
        }
    }

    public class ManagementObject
    {
        private readonly int _pid;
        private readonly string _linhaDeComando;

        public ManagementObject(int pid, string linhaDeComando)
        {
            _pid = pid;
            _linhaDeComando = linhaDeComando;
        }

        public object this[string propriedade]
        {
            get
            {
                if (propriedade == "ProcessId") return _pid;
                if (propriedade == "CommandLine") return _linhaDeComando;
                throw new ArgumentException("propriedade desconhecida: " + propriedade);
            }
        }
    }
}
