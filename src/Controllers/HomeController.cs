/*
 * Serves the home view and an error view that carries the current request's trace identifier as
 * its request ID.
 */
using MassNetzTank.Models;
using Microsoft.AspNetCore.Mvc;

namespace MassNetzTank.Controllers
{
    public class HomeController : Controller
    {
        public IActionResult Index()
        {
            return View();
        }

        public IActionResult Error()
        {
            return View(new ErrorViewModel { RequestId = HttpContext.TraceIdentifier });
        }
    }
}
