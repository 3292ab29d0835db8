/*
 * Starts the web host with ArranqueSinModulos as the startup class, which supplies an empty module
 * list.
 */
namespace Dalrazo.Api.Aplicacion
{
    public class Programa
    {
        public static void Main(string[] p_argumentos) => Host.CreateDefaultBuilder(p_argumentos).ConfigureWebHostDefaults(p_web => p_web.UseStartup<ArranqueSinModulos>()).Build().Run();
    }

    public class ArranqueSinModulos(IConfiguration p_configuracion, IWebHostEnvironment p_entorno) : Arranque(p_configuracion, p_entorno)
    {
        protected override IEnumerable<IModulo> Modulos => [];
    }
}
