/*
 * Sets up JWT bearer authentication, a default authorization policy and forwarding of the caller's
 * Authorization header to outgoing HTTP calls. ConfiguraAutenticacion acts only when UsaJwtBearer
 * supplied options. ConfiguraAutorizacion always requires an authenticated user, and adds a
 * per-session inactivity check and a global authorize filter when the matching enum values were
 * listed.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.IdentityModel.Tokens;
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Text;
using static Dalrazo.Autenticacion.Configuraciones.OpcionesDeInyeccionDeAutorizacion;

namespace Dalrazo.Autenticacion.Configuraciones
{
    public class OpcionesDeJwt
    {
        public string Emisor { get; set; }
        public string Audiencia { get; set; }
        /// <summary>
        /// Its UTF-8 bytes form the symmetric signing key, so tokens signed with any other key fail
        /// with 401.
        /// </summary>
        public string Clave { get; set; }
    }

    public class OpcionesDeSid
    {
        /// <summary>
        /// Maximum gap allowed between two accepted requests of the same Sid. With 0, only the
        /// first request per Sid passes, because any later request arrives after a positive gap.
        /// </summary>
        public double MinutosDeInactividad { get; set; }
    }

    public class OpcionesDeInyeccionDeAutorizacion : List<AutorizacionEstandar>
    {
        public enum AutorizacionEstandar
        {
            AutorizaControlandoActividadDeUsuarios,
            AutorizaControlandoPoliticaDeAcceso
        }

        /// <summary>
        /// Duplicates are harmless because the list is only checked with Contains.
        /// </summary>
        public void Usa(AutorizacionEstandar p_autorizacion) => Add(p_autorizacion);
    }

    public class OpcionesDeInyeccionDeAutenticacion
    {
        public OpcionesDeJwt Jwt { get; private set; }
        public void UsaJwtBearer(ref OpcionesDeJwt p_opciones) => Jwt = p_opciones;
    }

    public static class ExtensionesDeAutenticacion
    {
        public static void ConfiguraAutenticacion(this IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones)
        {
            OpcionesDeJwt v_jwt = p_opciones.Autenticacion().Jwt;
            if (v_jwt is null) return;
            // Issuer and audience must match the configured values; other validation settings keep
            // the library defaults.
            p_servicios.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
                .AddJwtBearer(p_bearer => p_bearer.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidIssuer = v_jwt.Emisor,
                    ValidAudience = v_jwt.Audiencia,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(v_jwt.Clave))
                });
        }

        public static void ConfiguraAutorizacion(this IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones)
        {
            OpcionesDeInyeccionDeAutorizacion v_autorizacion = p_opciones.Autorizacion();
            // One dictionary per ConfiguraAutorizacion call, captured by the policy and shared by
            // every request for the life of the container. It maps each Sid claim value to the UTC
            // time of its last accepted request.
            var v_actividad = new ConcurrentDictionary<string, DateTime>();
            p_servicios.AddAuthorization().AddOptions<AuthorizationOptions>().Configure<IOptions<OpcionesDeSid>>((p_autorizacion, p_sid) =>
            {
                var v_politica = new AuthorizationPolicyBuilder().RequireAuthenticatedUser();
                // This check runs when AuthorizationOptions is first built, while the
                // access-policy check below runs immediately. Values added to the list after this
                // call can therefore still affect this branch but not that one.
                if (v_autorizacion.Contains(AutorizacionEstandar.AutorizaControlandoActividadDeUsuarios))
                    v_politica.RequireAssertion(p_contexto =>
                    {
                        string v_sid = p_contexto.User.FindFirstValue(ClaimTypes.Sid);
                        DateTime v_ahora = DateTime.UtcNow;
                        // A request is denied when it has no Sid claim. It is allowed the first
                        // time a Sid is seen, or when the gap since that Sid's last accepted
                        // request is within the limit. Example with a 0-minute limit: sid b passes
                        // once and is recorded; a later request with sid b fails. Failures don't
                        // refresh the stored time, so that Sid stays denied.
                        bool v_activa = v_sid is not null && (!v_actividad.TryGetValue(v_sid, out DateTime v_ultima) || v_ahora - v_ultima <= TimeSpan.FromMinutes(p_sid.Value.MinutosDeInactividad));
                        if (v_activa) v_actividad[v_sid] = v_ahora;
                        return v_activa;
                    });
                p_autorizacion.DefaultPolicy = v_politica.Build();
            });
            if (v_autorizacion.Contains(AutorizacionEstandar.AutorizaControlandoPoliticaDeAcceso))
                p_servicios.Configure<MvcOptions>(p_mvc => p_mvc.Filters.Add(new AuthorizeFilter()));
        }
    }
}

namespace Dalrazo.Autenticacion.Servicios
{
    public class HandlerDeAutorizacionSpyApiDeClaims(IHttpContextAccessor p_contexto) : DelegatingHandler
    {
        /// <summary>
        /// Copies the incoming Authorization header verbatim to the outgoing call; with no current
        /// HttpContext or an empty header, nothing is added. TryAddWithoutValidation skips header
        /// parsing, so a value such as Bearer abc passes through unchanged.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage p_peticion, CancellationToken p_cancelacion)
        {
            string v_autorizacion = p_contexto.HttpContext?.Request.Headers.Authorization;
            if (!string.IsNullOrEmpty(v_autorizacion)) p_peticion.Headers.TryAddWithoutValidation("Authorization", v_autorizacion);
            return base.SendAsync(p_peticion, p_cancelacion);
        }
    }
}
