/*
 * Sets up an ASP.NET Core application in two phases that the host calls in turn. In
 * ConfigureServices it fills an injection options provider with default option sections, database,
 * authorization, JSON, documentation, HTTP client and filter choices. Each module then adds its
 * own settings, and a subclass hook may adjust the result. The provider is then applied to the
 * service collection, and every type in loaded assemblies marked with ServicioAttribute is
 * registered. Configure follows the same defaults-then-modules-then-hook pattern to build the
 * middleware pipeline. Both phases read the constructor's captured configuration and environment,
 * and they read Modulos more than once.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Dalrazo.Api.Configuraciones;
using Dalrazo.Api.Filtros;
using Dalrazo.Api.Modelos;
using Dalrazo.Autenticacion.Configuraciones;
using Dalrazo.Autenticacion.Servicios;
using Dalrazo.Bd.Configuraciones;
using Dalrazo.Bd.Modelos;
using Dalrazo.Bd.Servicios;
using Dalrazo.CasosDeUso.Modelos;
using Dalrazo.EF.Servicios;
using Dalrazo.Inyecciones.Atributos;
using Dalrazo.Inyecciones.Configuraciones;
using Dalrazo.Inyecciones.Modelos;
using Dalrazo.Jsons.Conversores;
using Dalrazo.Mvc.Configuraciones;
using Dalrazo.Mvc.Filtros;
using Dalrazo.Tareas.Configuraciones;
using Dalrazo.Tareas.Servicios;
using Dalrazo.Trazas.Configuraciones;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace Dalrazo.Api.Aplicacion
{
    public abstract partial class Arranque : IStaticFileLib
    {
        /// <summary>
        /// Captured once in the constructor and reused by ConfigureServices, which passes it on to
        /// ConfiguraOpciones.
        /// </summary>
        private readonly IConfiguration configuracion;
        /// <summary>
        /// Only the environment name is kept; ConfigureServices compares it against
        /// Environments.Development.
        /// </summary>
        private readonly string entorno;
        /// <summary>
        /// Content root read from configuration, not from the environment object;
        /// CarpetaDeArchivosEstaticos is built from it.
        /// </summary>
        private readonly string raizContenido;

        /// <summary>
        /// Read when options are built and again when application parts are added, so it should
        /// yield the same modules on each read for both to agree.
        /// </summary>
        protected abstract IEnumerable<IModulo> Modulos { get; }



        public Arranque(IConfiguration p_configuracion, IWebHostEnvironment p_entorno)
        {
            configuracion = p_configuracion;
            entorno = p_entorno.EnvironmentName;
            // If the content root key is missing this is null, and CarpetaDeArchivosEstaticos will
            // then throw from Path.Combine.
            raizContenido = p_configuracion.GetValue<string>(WebHostDefaults.ContentRootKey);
        }



        public void ConfigureServices(IServiceCollection p_servicios)
        {
            ProveedorDeOpcionesDeInyeccion v_opcionesDeInyeccion = DameOpcionesDeInyeccionDeServicios(configuracion, entorno, Modulos);
            ConfiguraServicios(p_servicios, v_opcionesDeInyeccion);
        }

        /// <summary>
        /// An override that does not call the default builder loses every default registration and
        /// also the per-module ConfiguraServicios calls, since those run inside the default
        /// builder.
        /// </summary>
        protected virtual ProveedorDeOpcionesDeInyeccion DameOpcionesDeInyeccionDeServicios(IConfiguration p_configuracion, string p_entorno, IEnumerable<IModulo> p_modulos)
        {
            return DameOpcionesDeInyeccionDeServiciosPorDefecto(p_configuracion, p_entorno, p_modulos);
        }

        /// <summary>
        /// Runs after every module has contributed and before the documentation and JWT options are
        /// loaded, so it sees the final set of choices and can still change them.
        /// </summary>
        protected virtual void AjustarOpcionesDeInyeccionDeServiciosPorDefecto(ProveedorDeOpcionesDeInyeccion p_opciones, IConfiguration p_configuracion, string p_entorno, IEnumerable<IModulo> p_modulos)
        {
        }

        private ProveedorDeOpcionesDeInyeccion DameOpcionesDeInyeccionDeServiciosPorDefecto(IConfiguration p_configuracion, string p_entorno, IEnumerable<IModulo> p_modulos)
        {
            // These two instances start empty. They are handed by ref to the authentication and
            // documentation registrations below and are only populated from configuration at the
            // end of this method.
            var v_opcionesDeDocumentacion = new OpcionesDeDocumentacion();
            var v_opcionesDeJwt = new OpcionesDeJwt();

            var v_opcionesParaArranque = new ProveedorDeOpcionesDeInyeccion();

            // string.Equals here is ordinal and case-sensitive, so only an exact "Development"
            // skips the HTTPS filter; IsDevelopment in ConfiguraAplicacion ignores case.
            if (!p_entorno.Equals(Environments.Development))
                v_opcionesParaArranque
                   .Opciones()
                   .Incluye<MvcOptions>(p_opciones => p_opciones.Filters.Add(new RequireHttpsAttribute()));

            // Each Incluye ties an options type to a configuration section. Nested paths such as
            // BasesDeDatos then CredencialesSuplantadas select the child section of BasesDeDatos.
            v_opcionesParaArranque
               .Opciones()
               .Incluye<OpcionesDeDocumentacion>(p_configuracion => p_configuracion.GetSection("Documentacion"));

            v_opcionesParaArranque
               .Opciones()
               .Incluye<OpcionesDeJwt>(p_configuracion => p_configuracion.GetSection("Jwt"));

            v_opcionesParaArranque
               .Opciones()
               .Incluye<OpcionesDeSid>(p_configuracion => p_configuracion.GetSection("Sid"));

            v_opcionesParaArranque
                .Opciones()
                .Incluye<OpcionesDeBd>(p_configuracion => p_configuracion.GetSection("BasesDeDatos"));

            v_opcionesParaArranque
                .Opciones()
                .Incluye<OpcionesDeCredencialesBDSuplantadas>(p_configuracion => p_configuracion.GetSection("BasesDeDatos").GetSection("CredencialesSuplantadas"));

            v_opcionesParaArranque
                .Opciones()
                .Incluye<OpcionesDeCredencialesBDImpersonadas>(p_configuracion => p_configuracion.GetSection("BasesDeDatos").GetSection("CredencialesImpersonadas"));

            v_opcionesParaArranque
                .Opciones()
                .Incluye<OpcionesDeCredencialesBDDalrazo>(p_configuracion => p_configuracion.GetSection("BasesDeDatos").GetSection("Dalrazo"));

            v_opcionesParaArranque
                .Opciones()
                .Incluye<OpcionesDeTareasEncoladasIlimitadas>(p_configuracion => p_configuracion.GetSection("ColaDeTareas"));

            v_opcionesParaArranque
                .Opciones()
                .Incluye<OpcionesFiltroMaximoElementos>(p_configuracion => p_configuracion.GetSection("Peticiones").GetSection("MaximoElementos"));

            v_opcionesParaArranque
                .Opciones()
                .Incluye<OpcionesDeTrazas>(p_configuracion => p_configuracion.GetSection("Trazas"));

            v_opcionesParaArranque
                .Opciones()
                .Incluye<OpcionesDeApiTareas>(p_configuracion => p_configuracion.GetSection("Apis").GetSection("Tareas"));



            v_opcionesParaArranque
                .Tareas()
                .Usa<ServicioDeTareasEncoladasIlimitadas>();

            // Two credential providers are registered under different interfaces, one for the
            // default ICredencialesBD and one for the impersonated credentials. The
            // connection-string and connection builders are singletons.
            v_opcionesParaArranque
                .Bd()
                .Usa<ProveedorDeConexion>(opciones => opciones
                    .UsaCredenciales<ProveedorDeCredencialesBDDalrazo, ICredencialesBD>()
                    .UsaCredenciales<ProveedorDeCredencialesBDSuplantadas, ICredencialesBDSuplantadas>()
                    .UsaCadenaConexion<ConstructorDeCadenaConexionOracleManagedDA>(ServiceLifetime.Singleton)
                    .UsaConexion<ConstructorDeConexionOracleManagedDA>(ServiceLifetime.Singleton));

            // Both standard authorization modes are added: user-activity control and access-policy
            // control.
            v_opcionesParaArranque
                .Autorizacion()
                .Usa(OpcionesDeInyeccionDeAutorizacion.AutorizacionEstandar.AutorizaControlandoActividadDeUsuarios);
            v_opcionesParaArranque
                .Autorizacion()
                .Usa(OpcionesDeInyeccionDeAutorizacion.AutorizacionEstandar.AutorizaControlandoPoliticaDeAcceso);

            v_opcionesParaArranque
                .ConversoresJson()
                .Incluye<ConversorDynamic>(new ConversorDynamic());
            v_opcionesParaArranque
                .ConversoresJson()
                .Incluye<ConversorType>(new ConversorType());
            v_opcionesParaArranque
                .ConversoresJson()
                .Incluye<ConversorSecreto>(new ConversorSecreto());

            v_opcionesParaArranque.Autenticacion()
                .UsaJwtBearer(ref v_opcionesDeJwt);

            v_opcionesParaArranque.Documentacion()
                .Usa(ref v_opcionesDeDocumentacion);
            v_opcionesParaArranque.Documentacion()
                .IncluyeFiltro<FiltroDeOperacionBatch>();
            v_opcionesParaArranque.Documentacion()
                .IncluyeFiltro<FiltroDeDocumentoIncluyeExtensiones>();

            // Typed HTTP client for IApiTareas. Its base address is resolved each time a client is
            // configured, from ServicioDeRutaDeApiTareas. That service and the message handler
            // must both be registered, as done just below, or GetRequiredService fails.
            v_opcionesParaArranque.Redes()
                .UsaPeticionesApi<IApiTareas>(
                    (IServiceProvider servicios, HttpClient cliente) =>
                    {
                        ServicioDeRutaDeApiTareas v_servicioDeRuta = servicios.GetRequiredService<ServicioDeRutaDeApiTareas>();
                        string v_url = v_servicioDeRuta.DameUrl();
                        // new Uri throws if the returned URL is null or not an absolute URI.
                        cliente.BaseAddress = new Uri(v_url);
                    },
                    builder => builder.AddHttpMessageHandler<HandlerDeAutorizacionSpyApiDeClaims>());

            v_opcionesParaArranque.Servicios()
                .IncluyeScoped<ServicioDeRutaDeApiTareas>();
            v_opcionesParaArranque.Servicios()
                .IncluyeScoped<HandlerDeAutorizacionSpyApiDeClaims>();

            v_opcionesParaArranque.UnidadesDeTrabajo()
                .Usa<ProveedorDeUnidadesDeTrabajoEF>();

            v_opcionesParaArranque.Servicios()
                .IncluyeScoped<IUnidadDeTrabajo, UnidadDeTrabajoObsoleta>();

            v_opcionesParaArranque.Versionado()
                .Usa();

            v_opcionesParaArranque.Idiomas()
                .Usa();

            v_opcionesParaArranque.Cors()
                .Usa();

            // The filter is listed among MVC filters here and is also registered as a scoped
            // service further down.
            v_opcionesParaArranque
               .Filtros()
               .Incluye<FiltroMaximoElementos>();

            v_opcionesParaArranque
               .Servicios()
               .IncluyeScoped<FiltroMaximoElementos>();
            // Exposes MVC's own serializer settings as a singleton, so other services serialize
            // with the same converters that AddJsonOptions applies later.
            v_opcionesParaArranque
               .Servicios()
               .IncluyeSingleton<JsonSerializerOptions>(s => s.GetRequiredService<IOptions<JsonOptions>>().Value.JsonSerializerOptions);

            // Modules run in enumeration order after all defaults, so a later module sees and can
            // change what earlier ones and the defaults set.
            foreach (IModulo v_modulo in p_modulos)
            {
                v_modulo.ConfiguraServicios(v_opcionesParaArranque, p_configuracion, p_entorno);
            }

            AjustarOpcionesDeInyeccionDeServiciosPorDefecto(v_opcionesParaArranque, p_configuracion, p_entorno, p_modulos);

            // Loaded last so that any section changes made by modules or the adjustment hook are
            // reflected in the values passed by ref above.
            v_opcionesParaArranque.Opciones().CargaOpciones(ref v_opcionesDeDocumentacion, p_configuracion);
            v_opcionesParaArranque.Opciones().CargaOpciones(ref v_opcionesDeJwt, p_configuracion);

            return v_opcionesParaArranque;
        }


        /// <summary>
        /// Applies each options area to the container in a fixed sequence. Afterwards it adds MVC
        /// and registers every type marked with ServicioAttribute.
        /// </summary>
        private void ConfiguraServicios(IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones)
        {
            p_servicios.AddHttpContextAccessor();

            p_servicios.ConfiguraOpciones(p_opciones, configuracion);

            p_servicios.ConfiguraServicioDeTareas(p_opciones);

            p_servicios.ConfiguraBd(p_opciones);

            p_servicios.ConfiguraEF(p_opciones);

            p_servicios.ConfiguraRedes(p_opciones);

            p_servicios.ConfiguraAutorizacion(p_opciones);

            p_servicios.ConfiguraAutenticacion(p_opciones);

            p_servicios.ConfiguraVersionado(p_opciones);

            p_servicios.ConfiguraUnidadesDeTrabajo(p_opciones);

            p_servicios.ConfiguraIdiomas(p_opciones);

            p_servicios.ConfiguraDocumentacion(p_opciones);

            p_servicios.ConfiguraCors(p_opciones);

            p_servicios.ConfiguraServicios(p_opciones);

            p_servicios.ConfiguraInyecciones(p_opciones);

            // JSON converters and MVC filters are applied from the same provider that configured
            // the container.
            IMvcBuilder v_constructorMvc = p_servicios.AddMvc();
            v_constructorMvc
                .AddJsonOptions(o => o
                    .ConfiguraConversoresJson(p_opciones));
            v_constructorMvc
                .AddMvcOptions(o => o
                    .ConfiguraFiltros(p_opciones));

            // Adding each module's assembly as an application part lets controllers defined in
            // module assemblies be discovered by MapControllers.
            foreach (IModulo v_modulo in Modulos)
                v_constructorMvc = v_constructorMvc
                    .AddApplicationPart(v_modulo.GetType().Assembly);
            
            // Only assemblies already loaded into the AppDomain at this moment are scanned;
            // ToArray fixes that set before types are read again below.
            Assembly[] v_ensamblados = BuscaEnsambladosConTiposDecoradosCon<ServicioAttribute>().ToArray();
            IEnumerable<(Type, IEnumerable<ServicioAttribute>)> v_tiposConInyeccion = v_ensamblados
                .SelectMany(p_ensamblado =>
                {
                    try
                    {
                        return p_ensamblado.GetExportedTypes();
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        // For partially loadable assemblies, the failed entries in Types are null
                        // and OfType drops them, so the types that did load are still registered.
                        return ex.Types.OfType<Type>().ToArray();
                    }
                })
                .Select(p_tipo => (p_tipo, p_tipo.GetCustomAttributes<ServicioAttribute>()))
                .Where(p => p.Item2.Any());

            // These registrations are appended after everything ConfiguraInyecciones and the other
            // steps added. When a single service is resolved and the same type was registered
            // twice, the container returns the last registration, so these take precedence.
            foreach ((Type v_tipoAInyectar, IEnumerable<ServicioAttribute> v_atributosDeInyeccion) in v_tiposConInyeccion)
            {
                // Each attribute yields its own registration, so one type can be registered under
                // several service types or lifetimes.
                foreach (ServicioAttribute v_atributoDeInyeccion in v_atributosDeInyeccion)
                {
                    Type v_tipoIncluyendoGenericosSiNecesario = v_tipoAInyectar;
                    // An open generic implementation marked for a closed service type is closed
                    // with TiposGenericos. For example, Repo<> with Para IRepo<Cliente> and
                    // TiposGenericos {Cliente} becomes Repo<Cliente>. When both are open, the open
                    // pair is registered and the container closes it per request. A mismatched
                    // type-argument count makes MakeGenericType throw.
                    if (v_tipoAInyectar.IsGenericTypeDefinition && !v_atributoDeInyeccion.Para.IsGenericTypeDefinition)
                    {
                        v_tipoIncluyendoGenericosSiNecesario = v_tipoAInyectar
                            .MakeGenericType(v_atributoDeInyeccion.TiposGenericos);
                    }

                    // There is no default branch, so a lifetime value outside the three cases adds
                    // no registration.
                    switch (v_atributoDeInyeccion.Ambito)
                    {
                        case ServiceLifetime.Transient:
                            p_servicios
                                .AddTransient(v_atributoDeInyeccion.Para, v_tipoIncluyendoGenericosSiNecesario);
                            break;

                        case ServiceLifetime.Scoped:
                            p_servicios
                                .AddScoped(v_atributoDeInyeccion.Para, v_tipoIncluyendoGenericosSiNecesario);
                            break;

                        case ServiceLifetime.Singleton:
                            p_servicios
                                .AddSingleton(v_atributoDeInyeccion.Para, v_tipoIncluyendoGenericosSiNecesario);
                            break;
                    }
                }
            }
        }




        public void Configure(IApplicationBuilder p_aplicacion, IWebHostEnvironment p_entorno)
        {
            // Builds the pipeline choices first, then applies them, mirroring ConfigureServices.
            ProveedorDeOpcionesDeConfiguracion v_opcionesDeConfiguracion = DameOpcionesDeConfiguracionDeAplicacion(p_entorno, Modulos);
            ConfiguraAplicacion(p_aplicacion, p_entorno, v_opcionesDeConfiguracion);
        }

        /// <summary>
        /// Overriding without calling the default drops the built-in pipeline steps and the
        /// modules' ConfiguraAplicacion calls.
        /// </summary>
        protected virtual ProveedorDeOpcionesDeConfiguracion DameOpcionesDeConfiguracionDeAplicacion(IWebHostEnvironment p_entorno, IEnumerable<IModulo> p_modulos)
        {
            return DameOpcionesDeConfiguracionDeAplicacionPorDefecto(p_entorno, p_modulos);
        }

        private ProveedorDeOpcionesDeConfiguracion DameOpcionesDeConfiguracionDeAplicacionPorDefecto(IWebHostEnvironment p_entorno, IEnumerable<IModulo> p_modulos)
        {
            var v_opcionesParaArranque = new ProveedorDeOpcionesDeConfiguracion();

            v_opcionesParaArranque.Idiomas().Usa();
            v_opcionesParaArranque.Documentacion().Usa();
            v_opcionesParaArranque.Trazas().Usa();
            // The class itself is the static-file source, exposing CarpetaDeArchivosEstaticos
            // through IStaticFileLib.
            v_opcionesParaArranque.ArchivosEstaticos().Add(this);
            // Order matters in ASP.NET Core: CORS must sit between routing and endpoints, and
            // authentication must precede authorization, for endpoint metadata and the user to be
            // available.
            v_opcionesParaArranque.Configuraciones()
                .Add(p_aplicacion => p_aplicacion.UseRouting().UseCors().UseAuthentication().UseAuthorization().UseEndpoints(p_rutas => p_rutas.MapControllers()));

            foreach (IModulo v_modulo in p_modulos)
            {
                v_modulo.ConfiguraAplicacion(v_opcionesParaArranque, p_entorno);
            }

            // Runs after all modules, so it can change or remove what they added.
            AjustarOpcionesDeConfiguracionDeAplicacionPorDefecto(v_opcionesParaArranque, p_entorno, p_modulos);

            return v_opcionesParaArranque;
        }

        /// <summary>
        /// For example, a content root of /app gives /app/wwwroot.
        /// </summary>
        public virtual string CarpetaDeArchivosEstaticos => Path.Combine(raizContenido, "wwwroot");

        protected virtual void AjustarOpcionesDeConfiguracionDeAplicacionPorDefecto(ProveedorDeOpcionesDeConfiguracion p_opciones, IWebHostEnvironment p_entorno, IEnumerable<IModulo> p_modulos)
        {
        }

        /// <summary>
        /// The sequence here fixes the order in which middleware runs for each request.
        /// </summary>
        private void ConfiguraAplicacion(IApplicationBuilder p_aplicacion, IWebHostEnvironment p_entorno, ProveedorDeOpcionesDeConfiguracion p_opciones)
        {
            // The two checks are exclusive: the exception page in Development, HTTPS redirection
            // everywhere else.
            if (p_entorno.IsDevelopment()) p_aplicacion.UseDeveloperExceptionPage();
            if (!p_entorno.IsDevelopment()) p_aplicacion.UseHttpsRedirection();

            p_aplicacion.ConfiguraMiddlewares(p_opciones);

            p_aplicacion.ConfiguraIdiomas(p_opciones);

            p_aplicacion.ConfiguraDocumentacion(p_opciones);

            p_aplicacion.ConfiguraTrazas(p_opciones);

            // Routing and endpoints are added at this step. Whatever the static-file step adds
            // afterwards only sees requests that no endpoint handled, because a matched endpoint
            // ends the pipeline.
            p_aplicacion.ConfiguraConfiguraciones(p_opciones);

            p_aplicacion.ConfiguraArchivosEstaticos(p_opciones);
        }



        /// <summary>
        /// Lazy iterator that yields each loaded assembly exporting at least one type carrying T.
        /// </summary>
        private static IEnumerable<Assembly> BuscaEnsambladosConTiposDecoradosCon<T>() where T : Attribute
        {
            Assembly[] v_ensamblados = AppDomain.CurrentDomain.GetAssemblies();

            foreach (Assembly v_ensamblado in v_ensamblados)
            {
                // Dynamic assemblies are skipped because GetExportedTypes is not supported on
                // them.
                if (!v_ensamblado.IsDynamic)
                {
                    Type[] v_tiposExportados;

                    try
                    {
                        v_tiposExportados = v_ensamblado.GetExportedTypes();
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        v_tiposExportados = ex.Types.OfType<Type>().ToArray();
                    }

                    if (v_tiposExportados is not null)
                    {
                        // Any stops at the first decorated type, so large assemblies are not fully
                        // inspected once a match is found.
                        bool v_decoradoConT = v_tiposExportados
                           .Any(p_tipo => p_tipo
                              .GetCustomAttributes<T>()
                              .Any());

                        if (v_decoradoConT) yield return v_ensamblado;
                    }
                }
            }
        }
    }
}
