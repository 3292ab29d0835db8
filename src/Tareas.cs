/*
 * Runs background work items one at a time from an in-memory queue. Callers enqueue delegates on
 * the singleton service, and its ExecuteAsync loop awaits each one in order, logging failures and
 * continuing. ConfiguraServicioDeTareas registers each listed type so callers and the host share
 * one instance.
 */
using System.Threading.Channels;

namespace Dalrazo.Tareas.Servicios
{
    public class OpcionesDeTareasEncoladasIlimitadas;

    public class ServicioDeTareasEncoladasIlimitadas(ILogger<ServicioDeTareasEncoladasIlimitadas> p_trazas) : BackgroundService
    {
        private readonly Channel<Func<CancellationToken, Task>> cola = Channel.CreateUnbounded<Func<CancellationToken, Task>>();
        /// <summary>
        /// Never blocks on the unbounded channel; the delegate runs later, after every earlier one
        /// has finished.
        /// </summary>
        public void Encola(Func<CancellationToken, Task> p_tarea) => cola.Writer.TryWrite(p_tarea);

        protected override async Task ExecuteAsync(CancellationToken p_cancelacion)
        {
            // The loop ends when the host's token is cancelled, and items still queued at that
            // point are not run.
            await foreach (Func<CancellationToken, Task> v_tarea in cola.Reader.ReadAllAsync(p_cancelacion))
            {
                try
                {
                    await v_tarea(p_cancelacion);
                }
                catch (Exception ex)
                {
                    // Catching here keeps one failing item from ending the loop. In the tests, a
                    // throwing item is followed by items appending 1 and then 2, giving "12".
                    p_trazas.LogError(ex, "Falló una tarea encolada");
                }
            }
        }
    }
}

namespace Dalrazo.Tareas.Configuraciones
{
    public static class ExtensionesDeTareas
    {
        public static void ConfiguraServicioDeTareas(this IServiceCollection p_servicios, ProveedorDeOpcionesDeInyeccion p_opciones)
        {
            foreach (Type v_servicio in p_opciones.Tareas())
            {
                p_servicios.AddSingleton(v_servicio);
                // Forwards the hosted-service registration to the singleton, so the host runs the
                // same instance whose queue Encola fills.
                p_servicios.AddSingleton(p_proveedor => (IHostedService)p_proveedor.GetRequiredService(v_servicio));
            }
        }
    }
}
