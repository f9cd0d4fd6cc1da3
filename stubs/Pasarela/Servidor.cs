// Stand-in (esqueleto) de la pasarela e-CF.
using System;

namespace Pasarela
{
    public class Servidor : IDisposable
    {
        public Servidor(int puerto, string usuario, string clave) { }
        public void Iniciar() { }
        public void Dispose() { }
        static void Main(string[] args) { }
    }
}
