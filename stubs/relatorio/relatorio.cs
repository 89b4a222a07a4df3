using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Web;

// Substituto do servidor que recebe o relatorio da vigia: escuta no endereco dado
// (ex.: http://127.0.0.1:8080/), responde 200 a cada POST e imprime, numa linha por
// relatorio, os campos do formulario recebido.

namespace WelmeVia
{
    internal static class Relatorio
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("uso: relatorio http://127.0.0.1:8080/");
                return 1;
            }

            HttpListener escuta = new HttpListener();
            escuta.Prefixes.Add(args[0]);
            escuta.Start();
            Console.WriteLine("escutando em " + args[0]);

            while (true)
            {
                HttpListenerContext ctx = escuta.GetContext();
                if (ctx.Request.HttpMethod == "POST")
                {
                    string corpo;
                    using (StreamReader leitor = new StreamReader(ctx.Request.InputStream))
                    {
                        corpo = leitor.ReadToEnd();
                    }
                    NameValueCollection campos = HttpUtility.ParseQueryString(corpo);
                    string linha = "";
                    foreach (string chave in campos.AllKeys)
                    {
                        linha += (linha.Length == 0 ? "" : " ") + chave + "=" + campos[chave];
                    }
                    Console.WriteLine(linha);
                    ctx.Response.StatusCode = 200;
                }
                else
                {
                    ctx.Response.StatusCode = 405;
                }
                ctx.Response.Close();
            }
        }
    }
}
