/*
 * Adds an MVC action filter that rejects requests carrying too many elements, plus helpers that
 * copy module-chosen filter types and JSON converters into MVC options.
 */
using Microsoft.AspNetCore.Mvc.Filters;

namespace Dalrazo.Mvc.Filtros
{
    public class OpcionesFiltroMaximoElementos
    {
        public int Maximo { get; set; }
    }

    public class FiltroMaximoElementos(IOptions<OpcionesFiltroMaximoElementos> p_opciones) : IActionFilter
    {
        public void OnActionExecuting(ActionExecutingContext p_contexto)
        {
            int v_maximo = p_opciones.Value.Maximo;
            // Checks every bound argument that implements the non-generic ICollection, and setting
            // Result stops the action. Example with Maximo 2: [1,2] passes and [1,2,3] gets 400.
            // With Maximo 0, any non-empty collection is rejected.
            if (p_contexto.ActionArguments.Values.OfType<ICollection>().Any(p_coleccion => p_coleccion.Count > v_maximo))
                p_contexto.Result = new BadRequestObjectResult($"Una petición admite como mucho {v_maximo} elementos.");
        }

        public void OnActionExecuted(ActionExecutedContext p_contexto)
        {
        }
    }
}

namespace Dalrazo.Mvc.Configuraciones
{
    public class OpcionesDeInyeccionDeConversoresJson : List<JsonConverter>
    {
        public void Incluye<T>(T p_conversor) where T : JsonConverter => Add(p_conversor);
    }

    public static class ExtensionesDeMvc
    {
        public static void ConfiguraFiltros(this MvcOptions p_mvc, ProveedorDeOpcionesDeInyeccion p_opciones)
        {
            foreach (Type v_filtro in p_opciones.Filtros())
                p_mvc.Filters.AddService(v_filtro);
        }

        /// <summary>
        /// Converters are appended in list order, and System.Text.Json uses the first one in the
        /// list that can handle a type.
        /// </summary>
        public static void ConfiguraConversoresJson(this JsonOptions p_json, ProveedorDeOpcionesDeInyeccion p_opciones) => p_opciones.ConversoresJson().ForEach(p_json.JsonSerializerOptions.Converters.Add);
    }
}
