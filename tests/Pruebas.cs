/*
 * Exercises the whole startup through a test server. One shared host starts with ArranqueDePrueba
 * acting as its own module, and command-line configuration sets the inactivity limit, element
 * limit, log level and documentation title. Each test sends requests to that host or resolves
 * services from it. Pide flattens each response into one string, so most assertions check only
 * that an expected fragment appears.
 */
using Asp.Versioning;
using Dalrazo.Api.Aplicacion;
using Dalrazo.Api.Modelos;
using Dalrazo.Inyecciones.Atributos;
using Dalrazo.Inyecciones.Configuraciones;
using Dalrazo.Inyecciones.Modelos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace Dalrazo.Pruebas
{
    public class Pruebas
    {
        /// <summary>
        /// Created once and shared by every test, so state such as recorded session times and the
        /// in-memory database carries over between tests.
        /// </summary>
        static readonly IHost anfitrion = Crea("Development", Directory.CreateDirectory("wwwroot").Parent.FullName);

        static IHost Crea(string p_entorno, string p_raiz)
        {
            // Written relative to the working directory each time a host is created, including the
            // production one.
            File.WriteAllText("wwwroot/a.txt", "hola");
            // Command-line pairs set a 0-minute inactivity limit, a 2-element limit, Warning-level
            // tracing and the document title Modulo.
            return Host.CreateDefaultBuilder(["Sid:MinutosDeInactividad=0", "Peticiones:MaximoElementos:Maximo=2", "Trazas:Nivel=Warning", "Modulo:Titulo=Modulo"])
                .UseEnvironment(p_entorno).UseContentRoot(p_raiz).ConfigureLogging(p => p.AddFakeLogging())
                .ConfigureWebHostDefaults(p => p.UseTestServer().UseStartup<ArranqueDePrueba>()).Start();
        }

        static async Task<string> Pide(string p_ruta, string p_json = null, string p_token = "")
        {
            var v_cliente = anfitrion.GetTestClient();
            v_cliente.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + p_token);
            v_cliente.DefaultRequestHeaders.Add("Origin", "http://b");
            var v_respuesta = await (p_json is null ? v_cliente.GetAsync(p_ruta) : v_cliente.PostAsync(p_ruta, new StringContent(p_json, null, "application/json")));
            // Concatenates status code, body and headers, so a fragment such as 2002 means status
            // 200 with body 2.
            return (int)v_respuesta.StatusCode + await v_respuesta.Content.ReadAsStringAsync() + v_respuesta.Headers;
        }

        /// <summary>
        /// Builds a token with issuer and audience dalrazo, an expiry far in the future and one
        /// claim named p_sid with value b, signed with HS256 using p_clave.
        /// </summary>
        static string Token(string p_sid, string p_clave = "clave-local-de-al-menos-32-bytes!") => new Microsoft.IdentityModel.JsonWebTokens.JsonWebTokenHandler().CreateToken(
            $"{{\"iss\":\"dalrazo\",\"aud\":\"dalrazo\",\"exp\":9999999999,\"{p_sid}\":\"b\"}}", new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(p_clave)), "HS256"));

        [Theory]
        [InlineData("/nada", null, "404Status")]
        [InlineData("/prueba?culture=es&api-version=2.0", null, "200es")]
        [InlineData("/prueba?api-version=3.0", null, "400")]
        [InlineData("/prueba", null, "Access-Control-Allow-Origin: *")]
        [InlineData("/a.txt", null, "200hola")]
        [InlineData("/prueba", "[1,2]", "2002")]
        [InlineData("/prueba", "[1,2,3]", "400")]
        [InlineData("/prueba/falla", null, "falla")]
        [InlineData("/swagger/v1/swagger.json", null, "\"title\": \"Modulo\"")]
        [InlineData("/swagger/v1/swagger.json", null, "\"x-batch\": true")]
        public async Task PeticionesAlModulo(string p_ruta, string p_json, string p_esperado) => Assert.Contains(p_esperado, await Pide(p_ruta, p_json));

        [Fact]
        public async Task ProduccionArrancaSinWwwrootYPideHttps()
        {
            using IHost v_produccion = Crea("Production", Path.GetFullPath("../../../../src"));
            var v_cliente = v_produccion.GetTestClient();
            Assert.Equal("OK Found Forbidden", $"{(await v_cliente.GetAsync("/swagger/index.html")).StatusCode} {(await v_cliente.GetAsync("/prueba")).StatusCode} {(await v_cliente.PostAsync("/prueba", null)).StatusCode}");
        }

        [Fact]
        public async Task JwtPoliticaYActividad()
        {
            string v_sid = System.Security.Claims.ClaimTypes.Sid, v_estados = "";
            foreach (string v_token in new[] { "", Token(v_sid, "otra-clave-local-de-al-menos-32-bytes"), Token("x"), Token(v_sid), Token(v_sid) })
                v_estados += (await Pide("/prueba/hola", p_token: v_token))[..3];
            // Expected statuses in order: no token 401, wrong signing key 401, no Sid claim 403,
            // first request for sid b 200, and a second request 403 because the 0-minute limit has
            // passed.
            Assert.Equal("401401403200403", v_estados);
        }

        [Fact]
        public async Task ApiTareasLlevaLaAutorizacion()
        {
            using var v_escucha = new HttpListener { Prefixes = { "http://127.0.0.1:5081/" } };
            v_escucha.Start();
            // Not awaited; the test waits for the outgoing call to reach the listener and checks
            // that it carries the incoming Bearer abc.
            _ = Pide("/prueba/tareas", p_token: "abc");
            Assert.Equal("Bearer abc", (await v_escucha.GetContextAsync()).Request.Headers["Authorization"]);
        }

        [Fact]
        public async Task ServiciosDelContenedor()
        {
            var v_servicios = anfitrion.Services.CreateScope().ServiceProvider;
            // Both Servicio attributes on Repositorio<T> are expected to yield an
            // IRepositorio<int> registration.
            Assert.Equal(2, v_servicios.GetServices<IRepositorio<int>>().Count());
            var v_conexion = v_servicios.GetService<Bd.Servicios.ProveedorDeConexion>().DameConexion(true);
            Assert.Equal("USER ID=suplantado;PASSWORD=suplantado;DATA SOURCE=localhost:1521/FREEPDB1", v_conexion.ConnectionString);
            v_servicios.GetService<ContextoEnMemoria>().Add(new Fila());
            // One added row confirmed through IUnidadDeTrabajo should report one saved change.
            Assert.Equal(1, await v_servicios.GetService<CasosDeUso.Modelos.IUnidadDeTrabajo>().ConfirmaAsync());
        }

        [Fact]
        public async Task JsonTareasEncoladasYTrazas()
        {
            // Relies on ConversorDynamic being in these options, so the numbers come back as long
            // 1 and double 2.5 and sum to 3.5.
            dynamic v_libre = JsonSerializer.Deserialize<object>("{\"a\":[1,{\"b\":2.5}]}", anfitrion.Services.GetService<JsonSerializerOptions>());
            Assert.Equal(3.5, v_libre.a[0] + v_libre.a[1].b);
            string v_hechas = "";
            var v_servicio = anfitrion.Services.GetService<Tareas.Servicios.ServicioDeTareasEncoladasIlimitadas>();
            v_servicio.Encola(p => throw new InvalidOperationException());
            v_servicio.Encola(async p => { await Task.Delay(50); v_hechas += 1; });
            v_servicio.Encola(async p => v_hechas += 2);
            // The request drives the tracing middleware whose Warning entry is checked below.
            await Pide("/prueba");
            // Gives the background loop time to run the three queued items.
            await Task.Delay(500);
            Assert.Equal("12", v_hechas);
            var v_trazas = anfitrion.Services.GetFakeLogCollector().GetSnapshot().Select(p => p.Level + " " + p.Message);
            Assert.Contains("Error Falló una tarea encolada", v_trazas);
            Assert.Contains(v_trazas, p => p.StartsWith("Warning GET /prueba 200 "));
        }

        public class ArranqueDePrueba(IConfiguration p_configuracion, IWebHostEnvironment p_entorno) : Arranque(p_configuracion, p_entorno), IModulo
        {
            /// <summary>
            /// The startup class is its own module, so its two methods are the only module
            /// configuration.
            /// </summary>
            protected override IEnumerable<IModulo> Modulos => [this];

            public void ConfiguraServicios(ProveedorDeOpcionesDeInyeccion p_opciones, IConfiguration p_configuracion, string p_entorno)
            {
                p_opciones.Opciones().Incluye<OpcionesDeDocumentacion>(p => p.GetSection("Modulo"));
                // Resolves to the Action<T> overload, setting supported cultures in code rather
                // than from a section.
                p_opciones.Opciones().Incluye<RequestLocalizationOptions>(p => p.AddSupportedCultures("es").AddSupportedUICultures("es"));
            }

            public void ConfiguraAplicacion(ProveedorDeOpcionesDeConfiguracion p_opciones, IWebHostEnvironment p_entorno)
                => p_opciones.Configuraciones().Insert(0, p => p.UseStatusCodePages());
        }
    }

    /// <summary>
    /// Only versions 1.0 and 2.0 are declared, which is why 3.0 is rejected.
    /// </summary>
    [ApiController, Route("prueba"), ApiVersion("1.0"), ApiVersion("2.0")]
    public class ControladorDePrueba : ControllerBase
    {
        /// <summary>
        /// Not anonymous, so the global authorize filter applies the default policy, including the
        /// Sid check.
        /// </summary>
        [HttpGet("hola")]
        public string Hola() => "hola";

        [AllowAnonymous, HttpGet]
        public string Idioma() => System.Globalization.CultureInfo.CurrentCulture.Name;

        [AllowAnonymous, HttpPost]
        public int Lista(List<int> p_lista) => p_lista.Count;

        [AllowAnonymous, HttpGet("falla")]
        public string Falla() => throw new InvalidOperationException("falla");

        [AllowAnonymous, HttpGet("tareas")]
        public Task<string> Tareas([FromServices] IApiTareas p_api) => p_api.DameTareas();
    }

    public interface IRepositorio<T>;

    [Servicio(typeof(IRepositorio<int>), ServiceLifetime.Scoped, typeof(int)), Servicio(typeof(IRepositorio<>), ServiceLifetime.Transient)]
    public class Repositorio<T> : IRepositorio<T>;

    public record Fila(int Id = 0);

    [Servicio(typeof(ContextoEnMemoria))]
    public class ContextoEnMemoria : DbContext
    {
        public DbSet<Fila> Filas { get; set; }
        /// <summary>
        /// Picks its provider in OnConfiguring with the in-memory database pruebas, since it has no
        /// constructor taking DbContextOptions.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder p_opciones) => p_opciones.UseInMemoryDatabase("pruebas");
    }
}
