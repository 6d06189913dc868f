// Runs the Gestor Online stand-in on https://localhost:<porta>/ (47815 unless given), with its folder
// (PDV_GESTOR_PASTA, or PdvGestorSubstituto in the user's local data folder):
//   dotnet run --project stubs/GestorServidor [porta]
// or only makes its certificate (the first time), copies its PEM to the file given and exits, for the
// step that makes this machine trust it:
//   dotnet run --project stubs/GestorServidor -- --certificado [arquivo.crt]
using GestorServidor;

string pasta = ServidorGestorSubstituto.PastaPadrao;
if (args.Length > 0 && args[0] == "--certificado")
{
    using var certificado = ServidorGestorSubstituto.Certificado(pasta, out string pem);
    if (args.Length > 1) File.Copy(pem, args[1], overwrite: true);
    Console.WriteLine(args.Length > 1 ? args[1] : pem);
    return;
}

int porta = args.Length > 0 ? int.Parse(args[0]) : 47815;
using var servidor = new ServidorGestorSubstituto(pasta, porta);
await servidor.IniciarAsync();
Console.WriteLine($"Gestor Online substituto em https://localhost:{porta}/ - pasta {pasta}");
Console.WriteLine("Token do painel (informe-o na janela Gestor Online): " + servidor.Token);
Console.WriteLine("Baixas: " + Path.Combine(pasta, "baixas") + "/*.json; pedidos de compra: " +
                  Path.Combine(pasta, "compras") + "/*.json. Ctrl+C para sair.");
await servidor.AguardarEncerramentoAsync();
