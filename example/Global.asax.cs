/*
 * Starts the Web API host with one route, so each request picks its controller and action by name.
 */
using System.Web;
using System.Web.Http;

namespace Example
{
    public class WebApiApplication : HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(config => config.Routes.MapHttpRoute("Default", "api/{controller}/{action}"));
        }
    }
}
