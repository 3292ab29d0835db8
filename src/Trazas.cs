/*
 * When enabled, adds a middleware that logs each request's method, path, final status code and
 * elapsed milliseconds at a configured level.
 */
using System.Diagnostics;

namespace Dalrazo.Trazas.Configuraciones
{
    public class OpcionesDeTrazas
    {
        public LogLevel Nivel { get; set; }
    }

    public static class ExtensionesDeTrazas
    {
        public static void ConfiguraTrazas(this IApplicationBuilder p_aplicacion, ProveedorDeOpcionesDeConfiguracion p_opciones)
        {
            if (!p_opciones.Trazas().Usada) return;
            // Logger and level are read once, when the pipeline is built, so later changes to
            // Nivel have no effect.
            ILogger v_trazas = p_aplicacion.ApplicationServices.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(OpcionesDeTrazas).Namespace);
            LogLevel v_nivel = p_aplicacion.ApplicationServices.GetRequiredService<IOptions<OpcionesDeTrazas>>().Value.Nivel;
            p_aplicacion.Use(async (p_contexto, p_siguiente) =>
            {
                long v_inicio = Stopwatch.GetTimestamp();
                // Logs after the rest of the pipeline returns, so the status is the final one; a
                // request whose pipeline throws is not logged.
                await p_siguiente();
                v_trazas.Log(v_nivel, "{Metodo} {Ruta} {Estado} {Milisegundos} ms", p_contexto.Request.Method, p_contexto.Request.Path, p_contexto.Response.StatusCode, Stopwatch.GetElapsedTime(v_inicio).TotalMilliseconds);
            });
        }
    }
}
