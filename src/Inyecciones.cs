/*
 * Defines the module-driven setup model. Modules fill two providers of lazily created option
 * groups, one for service registration and one for the request pipeline. The extension methods
 * then turn each group into registrations or middleware. Options can be bound from configuration
 * sections, and services and middleware are collected as lists.
 */
global using Microsoft.AspNetCore.Mvc;
global using Microsoft.Extensions.DependencyInjection.Extensions;
global using Microsoft.Extensions.Options;
global using Dalrazo.Api.Modelos;
global using Dalrazo.Inyecciones.Configuraciones;
global using Dalrazo.Inyecciones.Modelos;
global using System.Collections;
global using System.Text.Json.Serialization;
using Dalrazo.Api.Configuraciones;
using Dalrazo.Autenticacion.Configuraciones;
using Dalrazo.Bd.Configuraciones;
using Dalrazo.Mvc.Configuraciones;
using System.Runtime.CompilerServices;

namespace Dalrazo.Inyecciones.Atributos
{
    /// <summary>
    /// AllowMultiple lets one class declare several registrations, such as Repositorio&lt;T&gt;
    /// with a closed IRepositorio&lt;int&gt; and an open IRepositorio&lt;&gt;.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ServicioAttribute(Type p_para, ServiceLifetime p_ambito = ServiceLifetime.Scoped, params Type[] p_tiposGenericos) : Attribute
    {
        public Type Para { get; } = p_para;
        public ServiceLifetime Ambito { get; } = p_ambito;
        /// <summary>
        /// Filled from the trailing params arguments; empty when none are given.
        /// </summary>
        public Type[] TiposGenericos { get; } = p_tiposGenericos;
    }
}

namespace Dalrazo.Inyecciones.Modelos
{
    /// <summary>
    /// ConfiguraServicios fills the service-side provider and receives the environment name.
    /// ConfiguraAplicacion fills the pipeline-side provider and receives the host environment.
    /// </summary>
    public interface IModulo
    {
        void ConfiguraServicios(ProveedorDeOpcionesDeInyeccion p_opciones, IConfiguration p_configuracion, string p_entorno);
        void ConfiguraAplicacion(ProveedorDeOpcionesDeConfiguracion p_opciones, IWebHostEnvironment p_entorno);
    }

    public class OpcionActivable
    {
        /// <summary>
        /// Once Usa is called, nothing in this type turns the flag off again.
        /// </summary>
        public bool Usada { get; private set; }
        public void Usa() => Usada = true;
    }

    public class ListaDeTipos : List<Type>
    {
        /// <summary>
        /// Appends, keeping duplicates and order.
        /// </summary>
        public void Incluye<T>() => Add(typeof(T));
        /// <summary>
        /// Replaces whatever was listed with T alone.
        /// </summary>
        public void Usa<T>()
        {
            Clear();
            Incluye<T>();
        }
    }

    public abstract class ProveedorDeGrupos
    {
        private readonly Dictionary<string, object> grupos = new();
        /// <summary>
        /// Groups are keyed by the calling member's name, so accessors returning the same type
        /// still get separate instances. For example, Tareas(), UnidadesDeTrabajo() and Filtros()
        /// each own their own ListaDeTipos. The first call creates the group with new T(), and
        /// every later call returns that same instance.
        /// </summary>
        protected T Grupo<T>([CallerMemberName] string p_accesor = null) where T : new() => (T)(grupos.TryGetValue(p_accesor, out object v_grupo) ? v_grupo : grupos[p_accesor] = new T());
    }
}

namespace Dalrazo.Inyecciones.Configuraciones
{
    /// <summary>
    /// Each accessor returns the same object on every call, so modules and extension methods see
    /// one shared list or flag.
    /// </summary>
    public class ProveedorDeOpcionesDeInyeccion : ProveedorDeGrupos
    {
        public OpcionesDeInyeccionDeOpciones Opciones() => Grupo<OpcionesDeInyeccionDeOpciones>();
        public OpcionesDeInyeccionDeServicios Servicios() => Grupo<OpcionesDeInyeccionDeServicios>();
        public ListaDeTipos Tareas() => Grupo<ListaDeTipos>();
        public OpcionesDeInyeccionDeBd Bd() => Grupo<OpcionesDeInyeccionDeBd>();
        public ListaDeTipos UnidadesDeTrabajo() => Grupo<ListaDeTipos>();
        public OpcionesDeInyeccionDeAutorizacion Autorizacion() => Grupo<OpcionesDeInyeccionDeAutorizacion>();
        public OpcionesDeInyeccionDeAutenticacion Autenticacion() => Grupo<OpcionesDeInyeccionDeAutenticacion>();
        public OpcionesDeInyeccionDeDocumentacion Documentacion() => Grupo<OpcionesDeInyeccionDeDocumentacion>();
        public OpcionesDeInyeccionDeRedes Redes() => Grupo<OpcionesDeInyeccionDeRedes>();
        public OpcionesDeInyeccionDeConversoresJson ConversoresJson() => Grupo<OpcionesDeInyeccionDeConversoresJson>();
        public ListaDeTipos Filtros() => Grupo<ListaDeTipos>();
        public OpcionActivable Versionado() => Grupo<OpcionActivable>();
        public OpcionActivable Idiomas() => Grupo<OpcionActivable>();
        public OpcionActivable Cors() => Grupo<OpcionActivable>();
    }

    /// <summary>
    /// These groups are independent of same-named ones in ProveedorDeOpcionesDeInyeccion, such as
    /// Idiomas().
    /// </summary>
    public class ProveedorDeOpcionesDeConfiguracion : ProveedorDeGrupos
    {
        public ListaDeTipos Middlewares() => Grupo<ListaDeTipos>();
        public OpcionActivable Idiomas() => Grupo<OpcionActivable>();
        public OpcionActivable Documentacion() => Grupo<OpcionActivable>();
        public OpcionActivable Trazas() => Grupo<OpcionActivable>();
        public List<Action<IApplicationBuilder>> Configuraciones() => Grupo<List<Action<IApplicationBuilder>>>();
        public List<IStaticFileLib> ArchivosEstaticos() => Grupo<List<IStaticFileLib>>();
    }

    public class OpcionesDeInyeccionDeOpciones : List<Action<IServiceCollection, IConfiguration>>
    {
        /// <summary>
        /// Stores a section selector per options type. The selector is looked up when the queued
        /// registration runs, not when it was added.
        /// </summary>
        private readonly Dictionary<Type, Func<IConfiguration, IConfiguration>> secciones = new();

        /// <summary>
        /// Each call queues its own Configure delegate, and several delegates for the same T run in
        /// the order they were added.
        /// </summary>
        public void Incluye<T>(Action<T> p_configura) where T : class => Add((p_servicios, p_configuracion) => p_servicios.Configure(p_configura));
        public void Incluye<T>(Func<IConfiguration, IConfiguration> p_seccion) where T : class
        {
            // Only the first call for a type queues a registration; later calls just replace the
            // selector. Example: selecting section A and then section B for the same type yields
            // one registration bound to B.
            if (!secciones.ContainsKey(typeof(T)))
                Add((p_servicios, p_configuracion) => p_servicios.Configure<T>(DameSeccion<T>(p_configuracion)));
            secciones[typeof(T)] = p_seccion;
        }
        /// <summary>
        /// Binds the section directly onto the passed object. Throws KeyNotFoundException if no
        /// selector was given for T.
        /// </summary>
        public void CargaOpciones<T>(ref T p_opciones, IConfiguration p_configuracion) => DameSeccion<T>(p_configuracion).Bind(p_opciones);
        private IConfiguration DameSeccion<T>(IConfiguration p_configuracion) => secciones[typeof(T)](p_configuracion);
    }

    public class OpcionesDeInyeccionDeServicios : List<ServiceDescriptor>
    {
        public void IncluyeScoped<T>() where T : class => Add(ServiceDescriptor.Scoped<T, T>());
        public void IncluyeScoped<TServicio, TImplementacion>() where TServicio : class where TImplementacion : class, TServicio => Add(ServiceDescriptor.Scoped<TServicio, TImplementacion>());
        /// <summary>
        /// The factory runs once, on first resolution.
        /// </summary>
        public void IncluyeSingleton<T>(Func<IServiceProvider, T> p_fabrica) where T : class => Add(ServiceDescriptor.Singleton(p_fabrica));
    }

    public static class ExtensionesDeInyecciones
    {
        /// <summary>
        /// Runs the queued registrations in order against the given configuration.
        /// </summary>
        public static void ConfiguraOpciones(this IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones, IConfiguration p_configuracion) => p_opciones.Opciones().ForEach(p_registro => p_registro(p_servicios, p_configuracion));
        public static void ConfiguraServicios(this IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones) => p_servicios.Add(p_opciones.Servicios());
        /// <summary>
        /// Puts the provider itself in the container so code resolved later can read the same
        /// groups.
        /// </summary>
        public static void ConfiguraInyecciones(this IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones) => p_servicios.AddSingleton(p_opciones);
        /// <summary>
        /// Middleware is added in list order, so the first one listed runs first on each request.
        /// </summary>
        public static void ConfiguraMiddlewares(this IApplicationBuilder p_aplicacion, ProveedorDeOpcionesDeConfiguracion p_opciones) => p_opciones.Middlewares().ForEach(p_middleware => p_aplicacion.UseMiddleware(p_middleware));
        /// <summary>
        /// Runs in list order; the tests insert UseStatusCodePages at index 0 to put it ahead of
        /// the other steps.
        /// </summary>
        public static void ConfiguraConfiguraciones(this IApplicationBuilder p_aplicacion, ProveedorDeOpcionesDeConfiguracion p_opciones) => p_opciones.Configuraciones().ForEach(p_configuracion => p_configuracion(p_aplicacion));
    }
}
