// Part of the NF-e library stand-in: the XML writer and reader behind FuncoesXml and ObterXmlString.
// Own code: each class is written as an element named after it (or after the property holding it),
// its properties in declaration order, null values left out, in the NF-e namespace, unindented.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace NFe.Utils.Internos
{
    /// <summary>An enum written as its numeric value left-padded to this many digits ("01", "000").</summary>
    [AttributeUsage(AttributeTargets.Enum)]
    internal sealed class DigitosAttribute : Attribute
    {
        public DigitosAttribute(int quantidade) { Quantidade = quantidade; }
        public int Quantidade { get; }
    }

    /// <summary>An enum property written by member name (UF as "SP") instead of its value.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class PorNomeAttribute : Attribute { }

    /// <summary>A decimal property written with this .NET format instead of the default two places.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class FormatoAttribute : Attribute
    {
        public FormatoAttribute(string formato) { Formato = formato; }
        public string Formato { get; }
    }

    internal static class XmlNfe
    {
        public const string Namespace = "http://www.portalfiscal.inf.br/nfe";
        private static readonly XNamespace Ns = Namespace;

        public static string Escrever(object objeto, string nomeRaiz = null)
        {
            if (objeto == null) throw new ArgumentNullException(nameof(objeto));
            var raiz = ParaElemento(objeto, nomeRaiz ?? objeto.GetType().Name);
            var texto = new StringBuilder();
            using (var escritor = XmlWriter.Create(texto, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = false }))
                raiz.WriteTo(escritor);
            return texto.ToString();
        }

        public static XElement ParaElemento(object objeto, string nome)
        {
            var elemento = new XElement(Ns + nome);
            foreach (var prop in Propriedades(objeto.GetType()))
            {
                var valor = prop.GetValue(objeto);
                if (valor == null) continue;
                if (prop.GetCustomAttribute<XmlAttributeAttribute>() != null)
                {
                    var texto = Formatar(prop, valor);
                    if (!string.IsNullOrEmpty(texto)) elemento.SetAttributeValue(prop.Name, texto);
                    continue;
                }
                EscreverValor(elemento, prop, prop.Name, valor);
            }
            return elemento;
        }

        private static void EscreverValor(XElement pai, PropertyInfo prop, string nome, object valor)
        {
            if (valor is XElement bruto) { pai.Add(new XElement(bruto)); return; }
            if (valor is IList lista && valor is not string)
            {
                foreach (var item in lista)
                    if (item != null) EscreverValor(pai, prop, nome, item);
                return;
            }
            var tipo = valor.GetType();
            if (EhSimples(tipo))
            {
                var texto = Formatar(prop, valor);
                if (!string.IsNullOrEmpty(texto)) pai.Add(new XElement(Ns + nome, texto));
                return;
            }
            // A property of an abstract type holds one of several groups (ICMS00, PISAliq...): the
            // element takes the name of the class it holds.
            var declarado = ElementoDeLista(prop.PropertyType) ?? prop.PropertyType;
            pai.Add(ParaElemento(valor, declarado.IsAbstract ? tipo.Name : nome));
        }

        private static bool EhSimples(Type tipo)
        {
            tipo = Nullable.GetUnderlyingType(tipo) ?? tipo;
            return tipo.IsPrimitive || tipo.IsEnum || tipo == typeof(string) || tipo == typeof(decimal)
                || tipo == typeof(DateTime) || tipo == typeof(DateTimeOffset);
        }

        private static Type ElementoDeLista(Type tipo)
            => tipo.IsGenericType && tipo.GetGenericTypeDefinition() == typeof(List<>) ? tipo.GetGenericArguments()[0] : null;

        private static string Formatar(PropertyInfo prop, object valor)
        {
            var c = CultureInfo.InvariantCulture;
            switch (valor)
            {
                case string s: return s.Trim();
                case decimal d: return d.ToString(FormatoDecimal(prop), c);
                case DateTimeOffset dto: return dto.ToString("yyyy-MM-dd'T'HH:mm:sszzz", c);
                case DateTime dt: return dt.ToString("yyyy-MM-dd", c);
                case bool b: return b ? "1" : "0";
                case Enum e:
                    if (prop?.GetCustomAttribute<PorNomeAttribute>() != null) return e.ToString();
                    var numero = Convert.ToInt64(e, c);
                    var digitos = e.GetType().GetCustomAttribute<DigitosAttribute>()?.Quantidade ?? 1;
                    return numero.ToString(new string('0', digitos), c);
                case IFormattable f: return f.ToString(null, c);
                default: return valor.ToString();
            }
        }

        private static string FormatoDecimal(PropertyInfo prop)
        {
            var formato = prop?.GetCustomAttribute<FormatoAttribute>()?.Formato;
            if (formato != null) return formato;
            var nome = prop?.Name ?? string.Empty;
            if (nome.StartsWith("peso", StringComparison.Ordinal)) return "0.000";
            if (nome is "qCom" or "qTrib") return "0.0000";
            if (nome is "vUnCom" or "vUnTrib") return "0.00########";
            if (nome.Length > 1 && nome[0] == 'p' && char.IsUpper(nome[1])) return "0.00##";
            return "0.00";
        }

        public static IEnumerable<PropertyInfo> Propriedades(Type tipo)
        {
            var cadeia = new List<Type>();
            for (var t = tipo; t != null && t != typeof(object); t = t.BaseType) cadeia.Insert(0, t);
            foreach (var t in cadeia)
                foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                             .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                                         && p.GetCustomAttribute<XmlIgnoreAttribute>() == null)
                             .OrderBy(p => p.MetadataToken))
                    yield return p;
        }

        // ---------------------------------------------------------------- reading

        public static object Ler(string xml, Type tipo)
        {
            if (string.IsNullOrWhiteSpace(xml)) throw new ArgumentException("XML vazio.", nameof(xml));
            var documento = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
            var raiz = documento.Root;
            if (raiz.Name.LocalName != tipo.Name)
                raiz = raiz.Descendants().FirstOrDefault(e => e.Name.LocalName == tipo.Name)
                       ?? throw new InvalidOperationException($"O XML não contém o elemento <{tipo.Name}>.");
            return DeElemento(raiz, tipo);
        }

        public static object DeElemento(XElement elemento, Type tipo)
        {
            var objeto = Activator.CreateInstance(tipo, true);
            var props = Propriedades(tipo).ToList();
            foreach (var atributo in elemento.Attributes())
            {
                var prop = props.FirstOrDefault(p => p.Name == atributo.Name.LocalName && p.GetCustomAttribute<XmlAttributeAttribute>() != null);
                if (prop != null) prop.SetValue(objeto, Converter(prop, prop.PropertyType, atributo.Value));
            }
            foreach (var filho in elemento.Elements())
            {
                var nome = filho.Name.LocalName;
                var prop = props.FirstOrDefault(p => p.Name == nome && p.GetCustomAttribute<XmlAttributeAttribute>() == null)
                           ?? props.FirstOrDefault(p => p.PropertyType.IsAbstract && Concreto(p.PropertyType, nome) != null);
                if (prop == null) continue;
                if (prop.PropertyType == typeof(XElement)) { prop.SetValue(objeto, new XElement(filho)); continue; }

                var tipoItem = ElementoDeLista(prop.PropertyType);
                var alvo = tipoItem ?? prop.PropertyType;
                object valor;
                if (EhSimples(alvo)) valor = Converter(prop, alvo, filho.Value);
                else if (alvo.IsAbstract) valor = DeElemento(filho, Concreto(alvo, nome));
                else valor = DeElemento(filho, alvo);

                if (tipoItem != null)
                {
                    var lista = (IList)prop.GetValue(objeto);
                    if (lista == null) { lista = (IList)Activator.CreateInstance(prop.PropertyType); prop.SetValue(objeto, lista); }
                    lista.Add(valor);
                }
                else prop.SetValue(objeto, valor);
            }
            return objeto;
        }

        private static Type Concreto(Type abstrato, string nome)
            => abstrato.Assembly.GetTypes().FirstOrDefault(t => t.Name == nome && !t.IsAbstract && abstrato.IsAssignableFrom(t));

        private static object Converter(PropertyInfo prop, Type tipo, string texto)
        {
            var c = CultureInfo.InvariantCulture;
            var basico = Nullable.GetUnderlyingType(tipo) ?? tipo;
            texto = texto?.Trim() ?? string.Empty;
            if (basico == typeof(string)) return texto;
            if (texto.Length == 0) return null;
            if (basico.IsEnum)
                return prop?.GetCustomAttribute<PorNomeAttribute>() != null
                    ? Enum.Parse(basico, texto, true)
                    : Enum.ToObject(basico, long.Parse(texto, c));
            if (basico == typeof(decimal)) return decimal.Parse(texto, NumberStyles.Number, c);
            if (basico == typeof(DateTimeOffset)) return DateTimeOffset.Parse(texto, c);
            if (basico == typeof(DateTime)) return DateTime.Parse(texto, c);
            if (basico == typeof(bool)) return texto == "1" || texto.Equals("true", StringComparison.OrdinalIgnoreCase);
            return Convert.ChangeType(texto, basico, c);
        }
    }
}
