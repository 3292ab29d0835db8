/*
 * Builds Oracle connections from options. Credential option classes are configured independently,
 * providers expose them through ICredencialesBD, a builder merges the data source with the
 * credentials, and a factory wraps the resulting string in a connection. ProveedorDeConexion
 * chains these steps and chooses the default or the Suplantadas credentials per call.
 * OpcionesDeInyeccionDeBd collects container registrations fluently, and ConfiguraBd copies them
 * into the service collection.
 */
using Dalrazo.Bd.Modelos;
using Oracle.ManagedDataAccess.Client;
using System.Data.Common;

namespace Dalrazo.Bd.Modelos
{
    public class OpcionesDeBd
    {
        public string FuenteDeDatos { get; set; }
    }

    public class OpcionesDeCredencialesBD
    {
        public string Usuario { get; set; }
        public string Contrasena { get; set; }
    }

    /// <summary>
    /// Empty subclasses give each credential set its own type, so IOptions&lt;T&gt; can configure
    /// each one separately.
    /// </summary>
    public class OpcionesDeCredencialesBDSuplantadas : OpcionesDeCredencialesBD { }

    public class OpcionesDeCredencialesBDImpersonadas : OpcionesDeCredencialesBD { }

    public class OpcionesDeCredencialesBDDalrazo : OpcionesDeCredencialesBD { }

    public interface ICredencialesBD
    {
        string Usuario { get; }
        string Contrasena { get; }
    }

    public interface ICredencialesBDSuplantadas : ICredencialesBD { }

    public interface IConstructorDeCadenaConexion
    {
        string DameCadenaConexion(ICredencialesBD p_credenciales);
    }

    public interface IConstructorDeConexion
    {
        DbConnection DameConexion(string p_cadenaConexion);
    }
}

namespace Dalrazo.Bd.Servicios
{
    /// <summary>
    /// Keeps the options object received at construction and reads Usuario and Contrasena from it
    /// on each access.
    /// </summary>
    public abstract class ProveedorDeCredencialesBD(OpcionesDeCredencialesBD p_credenciales) : ICredencialesBD
    {
        public string Usuario => p_credenciales.Usuario;
        public string Contrasena => p_credenciales.Contrasena;
    }

    public class ProveedorDeCredencialesBDDalrazo(IOptions<OpcionesDeCredencialesBDDalrazo> p_opciones) : ProveedorDeCredencialesBD(p_opciones.Value);

    /// <summary>
    /// Also implements ICredencialesBDSuplantadas, so it can be registered for that interface
    /// separately from the default ICredencialesBD.
    /// </summary>
    public class ProveedorDeCredencialesBDSuplantadas(IOptions<OpcionesDeCredencialesBDSuplantadas> p_opciones) : ProveedorDeCredencialesBD(p_opciones.Value), ICredencialesBDSuplantadas;

    public class ConstructorDeCadenaConexionOracleManagedDA(IOptions<OpcionesDeBd> p_opciones) : IConstructorDeCadenaConexion
    {
        /// <summary>
        /// DataSource comes from OpcionesDeBd, and the user and password come from the given
        /// credentials. The tests expect a string starting USER
        /// ID=suplantado;PASSWORD=suplantado;DATA SOURCE= for the Suplantadas set.
        /// </summary>
        public string DameCadenaConexion(ICredencialesBD p_credenciales) => new OracleConnectionStringBuilder
        {
            DataSource = p_opciones.Value.FuenteDeDatos,
            UserID = p_credenciales.Usuario,
            Password = p_credenciales.Contrasena
        }.ConnectionString;
    }

    public class ConstructorDeConexionOracleManagedDA : IConstructorDeConexion
    {
        /// <summary>
        /// Returns a new, unopened connection on each call; the caller opens and disposes it.
        /// </summary>
        public DbConnection DameConexion(string p_cadenaConexion) => new OracleConnection(p_cadenaConexion);
    }

    public class ProveedorDeConexion(ICredencialesBD p_credenciales, ICredencialesBDSuplantadas p_credencialesSuplantadas, IConstructorDeCadenaConexion p_constructorDeCadena, IConstructorDeConexion p_constructorDeConexion)
    {
        /// <summary>
        /// False, the default, uses ICredencialesBD; true uses ICredencialesBDSuplantadas. The
        /// constructor needs both registered even if only one is ever used.
        /// </summary>
        public DbConnection DameConexion(bool p_suplantada = false) => p_constructorDeConexion.DameConexion(p_constructorDeCadena.DameCadenaConexion(p_suplantada ? p_credencialesSuplantadas : p_credenciales));
    }
}

namespace Dalrazo.Bd.Configuraciones
{
    public class OpcionesDeInyeccionDeBd : List<ServiceDescriptor>
    {
        /// <summary>
        /// Registers T as scoped under its own type, then hands this same list to p_opciones so the
        /// caller can chain more registrations. The callback's return value is what this method
        /// returns.
        /// </summary>
        public OpcionesDeInyeccionDeBd Usa<T>(Func<OpcionesDeInyeccionDeBd, OpcionesDeInyeccionDeBd> p_opciones) where T : class => p_opciones(Incluye(ServiceDescriptor.Scoped<T, T>()));
        public OpcionesDeInyeccionDeBd UsaCredenciales<TImplementacion, TServicio>() where TServicio : class where TImplementacion : class, TServicio => Incluye(ServiceDescriptor.Scoped<TServicio, TImplementacion>());
        /// <summary>
        /// The caller chooses the lifetime, unlike the credential registrations, which are always
        /// scoped.
        /// </summary>
        public OpcionesDeInyeccionDeBd UsaCadenaConexion<T>(ServiceLifetime p_ambito) where T : IConstructorDeCadenaConexion => Incluye(new ServiceDescriptor(typeof(IConstructorDeCadenaConexion), typeof(T), p_ambito));
        public OpcionesDeInyeccionDeBd UsaConexion<T>(ServiceLifetime p_ambito) where T : IConstructorDeConexion => Incluye(new ServiceDescriptor(typeof(IConstructorDeConexion), typeof(T), p_ambito));

        /// <summary>
        /// Returns this so the Usa methods can be chained.
        /// </summary>
        private OpcionesDeInyeccionDeBd Incluye(ServiceDescriptor p_registro)
        {
            Add(p_registro);
            return this;
        }
    }

    public static class ExtensionesDeBd
    {
        /// <summary>
        /// Adds every collected descriptor in order without replacing existing ones; for a service
        /// registered twice, single resolution gets the last registration.
        /// </summary>
        public static void ConfiguraBd(this IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones) => p_servicios.Add(p_opciones.Bd());
    }
}
