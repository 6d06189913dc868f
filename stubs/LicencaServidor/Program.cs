// Runs the licence-panel stand-in (always refuses) at the address given, or at the program's
// default setting on this machine: dotnet run --project stubs/LicencaServidor [prefix]
using LicencaServidor;

string prefixo = args.Length > 0 ? args[0] : "http://127.0.0.1:47811/consulta/api/manager/";
using var servidor = new ServidorLicencaSubstituto(prefixo);
servidor.Iniciar();
Console.WriteLine("Servidor de licenca substituto (sempre recusa) em " + prefixo + " - Ctrl+C para sair.");
var fim = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; fim.TrySetResult(); };
await fim.Task;
