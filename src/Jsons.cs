/*
 * Supplies three System.Text.Json converters. One reads arbitrary JSON into objects usable through
 * dynamic, one round-trips Type through its assembly-qualified name, and one reads SecureString
 * values while writing only a mask.
 */
using System.Dynamic;
using System.Net;
using System.Security;
using System.Text.Json;

namespace Dalrazo.Jsons.Conversores
{
    public class ConversorDynamic : JsonConverter<object>
    {
        public override object Read(ref Utf8JsonReader p_lector, Type p_tipo, JsonSerializerOptions p_opciones) => Convierte(JsonElement.ParseValue(ref p_lector));

        /// <summary>
        /// Serializes by runtime type, so a value typed as object is written with its own members
        /// rather than as an empty object.
        /// </summary>
        public override void Write(Utf8JsonWriter p_escritor, object p_valor, JsonSerializerOptions p_opciones) => JsonSerializer.Serialize(p_escritor, p_valor, p_valor.GetType(), p_opciones);

        /// <summary>
        /// Objects become ExpandoObject, arrays become List&lt;object&gt;, and numbers become long
        /// when they fit Int64 and double otherwise; null and undefined give null. Example:
        /// {"a":[1,{"b":2.5}]} gives a[0] as long 1 and a[1].b as double 2.5.
        /// </summary>
        private static object Convierte(JsonElement p_elemento) => p_elemento.ValueKind switch
        {
            JsonValueKind.Object => p_elemento.EnumerateObject().Aggregate(new ExpandoObject(), (p_objeto, p_propiedad) =>
            {
                ((IDictionary<string, object>)p_objeto)[p_propiedad.Name] = Convierte(p_propiedad.Value);
                return p_objeto;
            }),
            JsonValueKind.Array => p_elemento.EnumerateArray().Select(Convierte).ToList(),
            JsonValueKind.String => p_elemento.GetString(),
            JsonValueKind.Number => p_elemento.TryGetInt64(out long v_entero) ? v_entero : p_elemento.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null
        };
    }

    public class ConversorType : JsonConverter<Type>
    {
        /// <summary>
        /// Throws when the name cannot be resolved instead of returning null.
        /// </summary>
        public override Type Read(ref Utf8JsonReader p_lector, Type p_tipo, JsonSerializerOptions p_opciones) => Type.GetType(p_lector.GetString(), true);

        public override void Write(Utf8JsonWriter p_escritor, Type p_valor, JsonSerializerOptions p_opciones) => p_escritor.WriteStringValue(p_valor.AssemblyQualifiedName);
    }

    public class ConversorSecreto : JsonConverter<SecureString>
    {
        /// <summary>
        /// Copies the JSON string into a SecureString through NetworkCredential.
        /// </summary>
        public override SecureString Read(ref Utf8JsonReader p_lector, Type p_tipo, JsonSerializerOptions p_opciones) => new NetworkCredential(string.Empty, p_lector.GetString()).SecurePassword;

        /// <summary>
        /// Writes one asterisk per character, so a 6-character secret becomes ******; reading the
        /// output back does not restore the secret.
        /// </summary>
        public override void Write(Utf8JsonWriter p_escritor, SecureString p_valor, JsonSerializerOptions p_opciones) => p_escritor.WriteStringValue(new string('*', p_valor.Length));
    }
}
