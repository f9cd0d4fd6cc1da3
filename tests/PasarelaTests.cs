/*
 * Checks EcfApi against the local test gateway: company info, storing an email address on an
 * emitted document, and how failures become ApiException. Tests use the gateway and credentials
 * started by Entorno, or build a Config with a wrong password or an unused port.
 */
using System;
using System.Collections.Generic;
using EcfQuickBooks;
using Xunit;

namespace EcfQuickBooks.Tests
{
    public class PasarelaTests : Entorno
    {
        [Fact]
        public void InfoDaLaLineaDeLaEmpresa()
        {
            var i = new EcfApi(Cfg).Info();
            Assert.Equal("sandbox", i["modo"]);
            Assert.NotEqual("", Convert.ToString(i["empresa"]));
            // The rnc must be exactly nine digits.
            Assert.Matches(@"^\d{9}$", Convert.ToString(i["rnc"]));
        }

        [Fact]
        public void CorreoQuedaEnElEstado()
        {
            var r = EmitirEnVivo("1001");
            var api = new EcfApi(Cfg);
            // An address without an at sign is rejected with status 400 before the valid one is
            // stored.
            Assert.Equal(400, Assert.Throws<ApiException>(() => api.Correo(r, "sin-arroba")).Status);
            api.Correo(r, "compras@pinos.example");
            // A new row holding only the type and id proves that Estados fills the email from the
            // gateway, not from r.
            var otra = new QbTxnRow { Type = r.Type, TxnId = r.TxnId };
            api.Estados(new List<QbTxnRow> { otra });
            Assert.Equal("compras@pinos.example", otra.Correo);
        }

        [Fact]
        public void ErroresDeLaApi()
        {
            var mala = new Config { Servidor = Cfg.Servidor, Usuario = "demo", Clave = "otra" };
            var e = Assert.Throws<ApiException>(() => new EcfApi(mala).Info());
            Assert.Equal(401, e.Status);
            Assert.Equal("Usuario o clave de la pasarela incorrectos.", e.Message);
            var nadie = new Config { Servidor = "http://127.0.0.1:1", Usuario = "demo", Clave = "clave-demo" };
            e = Assert.Throws<ApiException>(() => new EcfApi(nadie).Info());
            // Nothing listens on loopback port 1, so the request fails before any HTTP status
            // exists and Status stays 0.
            Assert.Equal(0, e.Status);
            Assert.StartsWith("Sin conexión con http://127.0.0.1:1", e.Message);
            // También al enviar un cuerpo (POST).
            e = Assert.Throws<ApiException>(() => new EcfApi(nadie).MarcarEscrito("Invoice", "1", "E310000000001"));
            Assert.Equal(0, e.Status);
        }
    }
}
