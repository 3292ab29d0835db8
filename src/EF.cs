/*
 * Lets use cases confirm pending changes without depending on Entity Framework. IUnidadDeTrabajo
 * is obtained through an IProveedorDeUnidadesDeTrabajo, and the EF provider saves every DbContext
 * type registered in the container, summing the changed rows. ConfiguraUnidadesDeTrabajo registers
 * the providers plus the service collection itself, which the EF provider scans to find context
 * types.
 */
using Dalrazo.Bd.Servicios;
using Dalrazo.CasosDeUso.Modelos;
using Microsoft.EntityFrameworkCore;

namespace Dalrazo.CasosDeUso.Modelos
{
    public interface IUnidadDeTrabajo
    {
        Task<int> ConfirmaAsync();
    }

    public interface IProveedorDeUnidadesDeTrabajo
    {
        IUnidadDeTrabajo DameUnidadDeTrabajo();
    }

    public class UnidadDeTrabajoObsoleta(IProveedorDeUnidadesDeTrabajo p_proveedor) : IUnidadDeTrabajo
    {
        /// <summary>
        /// Asks the provider for a unit on every call, then confirms it.
        /// </summary>
        public Task<int> ConfirmaAsync() => p_proveedor.DameUnidadDeTrabajo().ConfirmaAsync();
    }
}

namespace Dalrazo.EF.Servicios
{
    public class ProveedorDeUnidadesDeTrabajoEF(IServiceProvider p_servicios, IServiceCollection p_registros) : IProveedorDeUnidadesDeTrabajo, IUnidadDeTrabajo
    {
        public IUnidadDeTrabajo DameUnidadDeTrabajo() => this;

        public async Task<int> ConfirmaAsync()
        {
            int v_cambios = 0;
            // Scans registrations at call time for service types deriving from DbContext, taking
            // each type once, and resolves each from the same scope so that scope's pending
            // changes are saved. Contexts not used yet are created and add 0. Example: one Fila
            // added to ContextoEnMemoria returns 1.
            foreach (Type v_tipo in p_registros.Select(p_registro => p_registro.ServiceType).Where(typeof(DbContext).IsAssignableFrom).Distinct())
                v_cambios += await ((DbContext)p_servicios.GetRequiredService(v_tipo)).SaveChangesAsync();
            return v_cambios;
        }
    }

    public static class ExtensionesDeEF
    {
        public static void ConfiguraEF(this IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones)
            => p_servicios.AddScoped(p_proveedor => new DbContextOptionsBuilder().UseOracle(p_proveedor.GetRequiredService<ProveedorDeConexion>().DameConexion()).Options);

        public static void ConfiguraUnidadesDeTrabajo(this IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones)
        {
            foreach (Type v_proveedor in p_opciones.UnidadesDeTrabajo())
                p_servicios.AddScoped(typeof(IProveedorDeUnidadesDeTrabajo), v_proveedor);
            // The collection itself becomes a singleton so ProveedorDeUnidadesDeTrabajoEF can scan
            // it. Because it is the same object, registrations added later are also visible.
            p_servicios.AddSingleton(p_servicios);
        }
    }
}
