// Example caller: Ejemplo.exe "<cadena>" [Timbrar|TimbrarSinFirmaSat]
// Builds CalveLin from the cadena, calls the named method or else AsignarAccion(), and prints the results.
using System;

class Ejemplo
{
    static void Main(string[] args)
    {
        var calveLin = new CalveLin.CalveLin(args[0]);
        string metodo = args.Length > 1 ? args[1] : "";
        if (metodo == "Timbrar")
            calveLin.Timbrar();
        else if (metodo == "TimbrarSinFirmaSat")
            calveLin.TimbrarSinFirmaSat();
        else
            calveLin.AsignarAccion();
        Console.WriteLine("Ack: " + calveLin.Ack);
        Console.WriteLine("CodigoError: " + calveLin.CodigoError);
        Console.WriteLine("DescripcionError: " + calveLin.DescripcionError);
    }
}
