/*
 * Builds the optional setup steps that add to the open QuickBooks company the records that e-CF
 * invoicing relies on. Each step sends QBXML add requests through a QuickBooksSession. Each
 * request's result becomes one line of text through Resultado, so an item that is rejected gets
 * its own line and the next request is still sent. Marcado defaults to true, so every step starts
 * selected.
 */
using System;
using System.Collections.Generic;

namespace EcfQuickBooks
{
    /// <summary>
    /// Adaptación de la compañía: crea por QBXML lo que el e-CF necesita:
    /// campo RNC en clientes, impuestos ITBIS (agencia DGII, artículos de impuesto y
    /// código E exento), términos de pago, métodos de pago y mensajes en español.
    /// Cada paso puede marcarse o no.
    /// </summary>
    public class PasoAdaptacion
    {
        public string Titulo;
        public string Descripcion;
        /// <summary>
        /// Runs the step against an open session and returns one display line per item attempted.
        /// Impuestos can also return an early error line or add a closing hint.
        /// </summary>
        public Func<QuickBooksSession, List<string>> Ejecutar;
        /// <summary>
        /// Starts true, so a step stays selected until something clears it.
        /// </summary>
        public bool Marcado = true;
    }

    public static class Adaptacion
    {
        /// <summary>
        /// Shorthand for the session's escaping, applied to names taken from the arrays below
        /// before they are spliced into request XML.
        /// </summary>
        static string E(string s) { return QuickBooksSession.Esc(s); }

        /// <summary>
        /// Checks Ok first, then AlreadyExists, so rerunning a step whose items are already present
        /// gives "Ya existía" lines where the result reports it. Any other result shows the item
        /// name followed by the session's status message.
        /// </summary>
        static string Resultado(QbResult r, string nombre)
        {
            if (r.Ok) return "✔ Creado: " + nombre;
            if (r.AlreadyExists) return "• Ya existía: " + nombre;
            return "✖ " + nombre + ": " + r.StatusMessage;
        }

        /// <summary>
        /// Builds a fresh list on every call, so Marcado values changed on one list do not carry
        /// over to the next call.
        /// </summary>
        public static List<PasoAdaptacion> Pasos()
        {
            return new List<PasoAdaptacion>
            {
                new PasoAdaptacion
                {
                    Titulo = "Campo RNC / Cédula en los clientes",
                    Descripcion = "Campo personalizado \"RNC\" en cada cliente. Con RNC la factura sale como crédito fiscal (E31); sin RNC, como consumo (E32).",
                    Ejecutar = qb =>
                    {
                        // A single request defines a text extension named RNC on customers, so
                        // this step always returns exactly one line.
                        var r = qb.Request("<DataExtDefAddRq><DataExtDefAdd>" +
                            "<OwnerID>0</OwnerID><DataExtName>RNC</DataExtName>" +
                            "<DataExtType>STR255TYPE</DataExtType><AssignToObject>Customer</AssignToObject></DataExtDefAdd></DataExtDefAddRq>");
                        return new List<string> { Resultado(r, "campo RNC en clientes") };
                    },
                },
                new PasoAdaptacion
                {
                    Titulo = "Impuestos ITBIS 18 %, ITBIS 16 % y Exento",
                    Descripcion = "Agencia \"DGII\", artículos de impuesto ITBIS y el código E (exento). Requiere el impuesto de ventas activado en QuickBooks.",
                    Ejecutar = Impuestos,
                },
                new PasoAdaptacion
                {
                    Titulo = "Términos de pago en español",
                    Descripcion = "Contado, Crédito 15, 30, 45 y 60 días. Con un término a crédito y vencimiento, el e-CF sale a crédito con fecha límite de pago.",
                    Ejecutar = qb =>
                    {
                        var res = new List<string>();
                        // Each pair is a term name and its standard due days. Contado uses 0, and
                        // "Crédito 30 días", for example, is sent with
                        // <StdDueDays>30</StdDueDays>.
                        var terminos = new[]
                        {
                            new Tuple<string, int>("Contado", 0),
                            new Tuple<string, int>("Crédito 15 días", 15),
                            new Tuple<string, int>("Crédito 30 días", 30),
                            new Tuple<string, int>("Crédito 45 días", 45),
                            new Tuple<string, int>("Crédito 60 días", 60),
                        };
                        // One request per term, so an existing or rejected term only affects its
                        // own line.
                        foreach (var t in terminos)
                            res.Add(Resultado(qb.Request("<StandardTermsAddRq><StandardTermsAdd><Name>" + E(t.Item1) +
                                "</Name><StdDueDays>" + t.Item2 + "</StdDueDays></StandardTermsAdd></StandardTermsAddRq>"),
                                "término " + t.Item1));
                        return res;
                    },
                },
                new PasoAdaptacion
                {
                    Titulo = "Métodos de pago DGII",
                    Descripcion = "Efectivo, Cheque/Transferencia, Tarjeta, Venta a crédito, Bonos, Permuta, Nota de crédito y Otras (las 8 formas de pago del e-CF).",
                    Ejecutar = qb =>
                    {
                        var res = new List<string>();
                        // Eight payment method names, each sent as its own request in this order.
                        var metodos = new[] { "Efectivo", "Cheque/Transferencia/Depósito", "Tarjeta de crédito/débito",
                            "Venta a crédito", "Bonos o certificados de regalo", "Permuta", "Nota de crédito", "Otras formas de pago" };
                        foreach (var m in metodos)
                            res.Add(Resultado(qb.Request("<PaymentMethodAddRq><PaymentMethodAdd><Name>" + E(m) +
                                "</Name></PaymentMethodAdd></PaymentMethodAddRq>"), "método " + m));
                        return res;
                    },
                },
                new PasoAdaptacion
                {
                    Titulo = "Mensajes al cliente en español",
                    Descripcion = "Mensajes para el pie de la factura: \"Gracias por su compra\" y \"Gracias por preferirnos\".",
                    Ejecutar = qb => new List<string>
                    {
                        Resultado(qb.Request("<CustomerMsgAddRq><CustomerMsgAdd><Name>Gracias por su compra</Name></CustomerMsgAdd></CustomerMsgAddRq>"),
                            "mensaje Gracias por su compra"),
                        Resultado(qb.Request("<CustomerMsgAddRq><CustomerMsgAdd><Name>Gracias por preferirnos</Name></CustomerMsgAdd></CustomerMsgAddRq>"),
                            "mensaje Gracias por preferirnos"),
                    },
                },
            };
        }

        /// <summary>
        /// Checks the sales tax preference, then adds the agency vendor, three sales tax items and
        /// the exempt code. It returns one line per request plus a closing hint.
        /// </summary>
        static List<string> Impuestos(QuickBooksSession qb)
        {
            var res = new List<string>();

            // Reads the preferences first, because a successful reply without a
            // SalesTaxPreferences node means sales tax is off and the step stops with
            // instructions.
            var pref = qb.Request("<PreferencesQueryRq/>");
            // When the query itself fails, pref.Ok is false, and the step goes on to the add
            // requests instead of stopping here.
            if (pref.Ok && pref.Rs.SelectSingleNode("PreferencesRet/SalesTaxPreferences") == null)
            {
                res.Add("✖ El impuesto de ventas está desactivado. Actívelo en QuickBooks: Edit → Preferences → Sales Tax → "
                    + "Company Preferences → \"Yes\", y vuelva a ejecutar este paso.");
                return res;
            }

            // The vendor is added before the tax items because each item names it by FullName in
            // TaxVendorRef. If it already existed, that reference can still name it.
            res.Add(Resultado(qb.Request("<VendorAddRq><VendorAdd><Name>DGII</Name><CompanyName>Dirección General de Impuestos Internos</CompanyName></VendorAdd></VendorAddRq>"),
                "agencia DGII"));

            // Each triple is the item name, its description and its rate text. The rate is spliced
            // as written, so "18.00" keeps a dot as decimal separator whatever the machine's
            // culture.
            var impuestos = new[]
            {
                new Tuple<string, string, string>("ITBIS 18%", "ITBIS 18 %", "18.00"),
                new Tuple<string, string, string>("ITBIS 16%", "ITBIS 16 % (tasa reducida)", "16.00"),
                new Tuple<string, string, string>("Exento", "Exento de ITBIS", "0.00"),
            };
            foreach (var i in impuestos)
                res.Add(Resultado(qb.Request("<ItemSalesTaxAddRq><ItemSalesTaxAdd><Name>" + E(i.Item1) + "</Name><ItemDesc>" + E(i.Item2) +
                    "</ItemDesc><TaxRate>" + i.Item3 + "</TaxRate><TaxVendorRef><FullName>DGII</FullName></TaxVendorRef></ItemSalesTaxAdd></ItemSalesTaxAddRq>"),
                    "impuesto " + i.Item1));

            // Adds a non-taxable sales tax code named E for exempt lines.
            res.Add(Resultado(qb.Request("<SalesTaxCodeAddRq><SalesTaxCodeAdd><Name>E</Name><IsTaxable>false</IsTaxable>" +
                "<Desc>Exento de ITBIS</Desc></SalesTaxCodeAdd></SalesTaxCodeAddRq>"), "código de impuesto E (exento)"));

            res.Add("ℹ En cada factura elija el impuesto \"ITBIS 18%\" (o 16 %). Las líneas exentas llevan el código \"E\" o \"Non\".");
            return res;
        }
    }
}
