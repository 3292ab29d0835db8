/*
 * Turns module choices into API registrations and pipeline steps. Option classes and a Refit
 * contract describe what to use, and two Swashbuckle filters enrich the generated OpenAPI
 * document. The extension methods read their groups from ProveedorDeOpcionesDeInyeccion or
 * ProveedorDeOpcionesDeConfiguracion, and each does nothing when its group is empty or unset.
 * Service-side and application-side methods read separate providers, so enabling a feature on one
 * side does not enable it on the other.
 */
using Microsoft.Extensions.FileProviders;
using Microsoft.OpenApi;
using Refit;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Dalrazo.Api.Modelos
{
    public class OpcionesDeDocumentacion
    {
        public string Titulo { get; set; }
        public string Version { get; set; } = "v1";
        /// <summary>
        /// FiltroDeDocumentoIncluyeExtensiones copies each pair into the document's top-level
        /// extensions as a string value.
        /// </summary>
        public Dictionary<string, string> Extensiones { get; set; } = new();
    }

    public class OpcionesDeApiTareas
    {
        public string Url { get; set; }
    }

    public interface IStaticFileLib
    {
        /// <summary>
        /// This folder is served only if it exists when ConfiguraArchivosEstaticos runs; a missing
        /// folder is skipped without error.
        /// </summary>
        string CarpetaDeArchivosEstaticos { get; }
    }

    public interface IApiTareas
    {
        /// <summary>
        /// Refit generates the implementation, appends this path to the HttpClient's BaseAddress
        /// and returns the response body as raw text.
        /// </summary>
        [Get("/tareas")]
        Task<string> DameTareas();
    }

    public class ServicioDeRutaDeApiTareas(IOptions<OpcionesDeApiTareas> p_opciones)
    {
        /// <summary>
        /// Reads Url through IOptions.Value on each call rather than caching it.
        /// </summary>
        public string DameUrl() => p_opciones.Value.Url;
    }
}

namespace Dalrazo.Api.Filtros
{
    public class FiltroDeOperacionBatch : IOperationFilter
    {
        /// <summary>
        /// Adds x-batch: true when any parameter of the action method implements the non-generic
        /// ICollection, for example List&lt;int&gt; in ControladorDePrueba.Lista. Arrays also
        /// match. The extensions dictionary is created if the operation has none.
        /// </summary>
        public void Apply(OpenApiOperation p_operacion, OperationFilterContext p_contexto)
        {
            if (p_contexto.MethodInfo.GetParameters().Any(p_parametro => typeof(ICollection).IsAssignableFrom(p_parametro.ParameterType)))
                (p_operacion.Extensions ??= new Dictionary<string, IOpenApiExtension>())["x-batch"] = new JsonNodeExtension(true);
        }
    }

    public class FiltroDeDocumentoIncluyeExtensiones(IOptions<OpcionesDeDocumentacion> p_opciones) : IDocumentFilter
    {
        /// <summary>
        /// A configured key that equals an existing extension overwrites it, and an empty
        /// dictionary leaves the document unchanged.
        /// </summary>
        public void Apply(OpenApiDocument p_documento, DocumentFilterContext p_contexto)
        {
            foreach (KeyValuePair<string, string> v_extension in p_opciones.Value.Extensiones)
                (p_documento.Extensions ??= new Dictionary<string, IOpenApiExtension>())[v_extension.Key] = new JsonNodeExtension(v_extension.Value);
        }
    }
}

namespace Dalrazo.Api.Configuraciones
{
    /// <summary>
    /// The list holds filter types. Opciones stays null until Usa is called, and while it is null
    /// ConfiguraDocumentacion skips all Swagger setup, including any filters already listed.
    /// </summary>
    public class OpcionesDeInyeccionDeDocumentacion : List<Type>
    {
        public OpcionesDeDocumentacion Opciones { get; private set; }
        /// <summary>
        /// Stores the object itself, not a copy, and does not reassign the by-ref parameter.
        /// </summary>
        public void Usa(ref OpcionesDeDocumentacion p_opciones) => Opciones = p_opciones;
        public void IncluyeFiltro<T>() => Add(typeof(T));
    }

    public class OpcionesDeInyeccionDeRedes : List<Action<IServiceCollection>>
    {
        /// <summary>
        /// Queues a registration instead of performing it, so nothing reaches the container until
        /// ConfiguraRedes replays the queue. p_ajustaConstructor receives the Refit client builder,
        /// for example to add a DelegatingHandler, and must return a builder.
        /// </summary>
        public void UsaPeticionesApi<T>(Action<IServiceProvider, HttpClient> p_configuraCliente, Func<IHttpClientBuilder, IHttpClientBuilder> p_ajustaConstructor) where T : class
            => Add(p_servicios => p_ajustaConstructor(p_servicios.AddRefitClient<T>().ConfigureHttpClient((p_proveedor, p_cliente) =>
            {
                using IServiceScope v_ambito = p_proveedor.CreateScope();
                // The callback gets a fresh scope so it can resolve scoped services. That scope is
                // disposed right after, so nothing resolved from it should be kept by the client.
                p_configuraCliente(v_ambito.ServiceProvider, p_cliente);
            })));
    }

    public static class ExtensionesDeApi
    {
        public static void ConfiguraDocumentacion(this IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones)
        {
            OpcionesDeInyeccionDeDocumentacion v_documentacion = p_opciones.Documentacion();
            if (v_documentacion.Opciones is null) return;
            p_servicios.AddSwaggerGen(p_generador =>
            {
                // The document name is fixed at v1, so the JSON is served at
                // /swagger/v1/swagger.json; Version only fills the info block.
                p_generador.SwaggerDoc("v1", new OpenApiInfo { Title = v_documentacion.Opciones.Titulo, Version = v_documentacion.Opciones.Version });
                // Types implementing IOperationFilter become operation filters and every other
                // type becomes a document filter, so a type implementing both counts only as an
                // operation filter. Arguments is empty, so constructor parameters such as IOptions
                // come from the container.
                foreach (Type v_filtro in v_documentacion)
                    (typeof(IOperationFilter).IsAssignableFrom(v_filtro) ? p_generador.OperationFilterDescriptors : p_generador.DocumentFilterDescriptors)
                        .Add(new FilterDescriptor { Type = v_filtro, Arguments = [] });
            });
        }

        /// <summary>
        /// Replays the queued registrations in the order UsaPeticionesApi added them.
        /// </summary>
        public static void ConfiguraRedes(this IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones) => p_opciones.Redes().ForEach(p_peticiones => p_peticiones(p_servicios));

        public static void ConfiguraVersionado(this IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones)
        {
            // Requests without api-version still reach versioned controllers, but a version no
            // controller declares, such as 3.0, gets 400.
            if (p_opciones.Versionado().Usada)
                p_servicios.AddApiVersioning(p_versionado => p_versionado.AssumeDefaultVersionWhenUnspecified = true).AddMvc();
        }

        public static void ConfiguraIdiomas(this IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones)
        {
            if (p_opciones.Idiomas().Usada) p_servicios.AddLocalization();
        }

        public static void ConfiguraCors(this IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones)
        {
            // The default policy answers a request carrying an Origin header with
            // Access-Control-Allow-Origin: * for any header and method.
            if (p_opciones.Cors().Usada)
                p_servicios.AddCors(p_cors => p_cors.AddDefaultPolicy(p_politica => p_politica.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
        }

        /// <summary>
        /// Reads the application-side Idiomas flag, which is separate from the service-side one, so
        /// both must be set for localization to be registered and also used.
        /// </summary>
        public static void ConfiguraIdiomas(this IApplicationBuilder p_aplicacion, ProveedorDeOpcionesDeConfiguracion p_opciones)
        {
            if (p_opciones.Idiomas().Usada) p_aplicacion.UseRequestLocalization();
        }

        public static void ConfiguraDocumentacion(this IApplicationBuilder p_aplicacion, ProveedorDeOpcionesDeConfiguracion p_opciones)
        {
            // Uses its own flag, independent of whether the service-side ConfiguraDocumentacion
            // registered a generator.
            if (p_opciones.Documentacion().Usada) p_aplicacion.UseSwagger().UseSwaggerUI();
        }

        public static void ConfiguraArchivosEstaticos(this IApplicationBuilder p_aplicacion, ProveedorDeOpcionesDeConfiguracion p_opciones)
        {
            // Each existing folder adds its own static-file middleware in list order. A path found
            // in an earlier folder is served from there; otherwise the request falls through to
            // the next folder.
            foreach (IStaticFileLib v_archivos in p_opciones.ArchivosEstaticos().Where(p_archivos => Directory.Exists(p_archivos.CarpetaDeArchivosEstaticos)))
                p_aplicacion.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(v_archivos.CarpetaDeArchivosEstaticos) });
        }
    }
}
