/*
 * Serves the API's Swagger documentation pages, one action per API version. Each version action
 * returns a fixed HTML file from the Swagger views folder as text/html, bypassing the view engine.
 * Index alone renders the controller's default view.
 */
using System.Web.Mvc;

namespace Website.Controllers
{
    public class SwaggerController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }

        public ActionResult LatestSwagger()
        {
            string filePath = "~/Views/Swagger/Latestswagger.html";
            // The leading ~ resolves against the application root.
            return new FilePathResult(filePath, "text/html");
        }

        public ActionResult V14Swagger()
        {
            string filePath = "~/Views/Swagger/V14swagger.html";
            return new FilePathResult(filePath, "text/html");
        }

        public ActionResult V13Swagger()
        {
            string filePath = "~/Views/Swagger/V13swagger.html";
            return new FilePathResult(filePath, "text/html");
        }

        public ActionResult V12Swagger()
        {
            string filePath = "~/Views/Swagger/V12swagger.html";
            return new FilePathResult(filePath, "text/html");
        }

    }
}
