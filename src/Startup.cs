using System;
using MassNetzTank.Hubs;
using MassNetzTank.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpsPolicy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MassNetzTank
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
            // The static copy lets Map.Generate read configuration. Game.Instance must not be
            // first used before this runs.
            Config = configuration;
        }

        public IConfiguration Configuration { get; }
        public static IConfiguration Config;
        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.Configure<CookiePolicyOptions>(options =>
            {
                // This lambda determines whether user consent for non-essential cookies is needed for a given request.
                options.CheckConsentNeeded = context => true;
                options.MinimumSameSitePolicy = SameSiteMode.None;
            });

            services.AddMvc(options => options.EnableEndpointRouting = false).SetCompatibilityVersion(Microsoft.AspNetCore.Mvc.CompatibilityVersion.Version_2_2);
            // Game messages use public fields, so the JSON serializer must include fields or those
            // values are not sent.
            services.AddSignalR().AddJsonProtocol(options => options.PayloadSerializerOptions.IncludeFields = true);
            // Runs the game tick loop alongside the web host.
            services.AddHostedService<GameRunnerService>();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IHostingEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/Home/Error");
            }

            app.UseStaticFiles();
            app.UseCookiePolicy();
            app.UseRouting();
            // The hub at /game is endpoint-routed. MVC uses conventional routing, because endpoint
            // routing is disabled in AddMvc.
            app.UseEndpoints(routes =>
            {
                routes.MapHub<GameHub>("/game");
            });
            app.UseMvc(routes =>
            {
                routes.MapRoute(
                    name: "default",
                    template: "{controller=Home}/{action=Index}/{id?}");
            });
        }
    }
}
