// Runs the support-desk stand-in at the address given, or at the program's default ServidorSuporte
// setting on this machine: dotnet run --project stubs/SuporteServidor [prefix]
// The codes it issues are written here, for the desk to read out to the customer.
using SuporteServidor;

string prefixo = args.Length > 0 ? args[0] : "http://127.0.0.1:47814/";
using var servidor = new ServidorSuporteSubstituto(prefixo);
servidor.Iniciar();
Console.WriteLine("Servidor de suporte substituto em " + prefixo + " - Ctrl+C para sair.");
var fim = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; fim.TrySetResult(); };
await fim.Task;
