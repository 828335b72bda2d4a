using System;
using System.IO;
using System.Threading.Tasks;
using CytaTro.Server.DraroTec;
using DraroTec.ManagementEndpoint.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace DraroTec.ManagementEndpoint
{
    /// <summary>
    /// Starts the management endpoint: loads the modules, then answers POST /managementendpoint/post
    /// with DraroTecRequest XML in and DraroTecResponse XML out.
    /// Arguments: --urls URL (default http://127.0.0.1:5080), --modules PATH (default the Modules
    /// folder beside this assembly).
    /// </summary>
    public static class Program
    {
        public const string DefaultUrl = "http://127.0.0.1:5080";

        public static void Main(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var logger = app.Logger;

            var modulePath = app.Configuration["modules"];
            if (string.IsNullOrWhiteSpace(modulePath) &&
                !Directory.Exists(Path.Combine(AppContext.BaseDirectory, "Modules")))
            {
                // No folder to load from: serve the modules registered in the process only.
                ModuleManager.Instance.CreateWithoutRequiringModulePath();
            }
            else
            {
                ModuleManager.Instance.Create(modulePath, logger);
            }

            app.MapPost("/managementendpoint/post", async context =>
            {
                DraroTecRequest request;
                try
                {
                    using var reader = new StreamReader(context.Request.Body);
                    request = DraroTecRequest.FromXml(SharedUtils.RemovePreamble(await reader.ReadToEndAsync()));
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    context.Response.Headers[DraroTecRequest.ErrorDetailsHeader] = (ex.InnerException ?? ex).Message;
                    return;
                }

                var response = Dispatch(request, logger);
                context.Response.ContentType = "application/xml; charset=utf-8";
                await context.Response.WriteAsync(SharedUtils.RemovePreamble(response.ToXml()));
            });

            app.Run(app.Configuration["urls"] ?? DefaultUrl);
        }

        /// <summary>
        /// Resolves the request's module and runs its command with a ResponseBuilder. An unknown
        /// module answers ModuleMissingError; an unknown command or a command that throws answers
        /// ModuleError with the message.
        /// </summary>
        public static DraroTecResponse Dispatch(DraroTecRequest request, ILogger logger)
        {
            var response = new DraroTecResponse(request.RequestID)
            {
                ServerVersion = typeof(Program).Assembly.GetName().Version?.ToString(),
                ContractVersion = request.ContractVersion
            };

            var module = ModuleManager.Instance.Resolve(request.ManagementModuleID);
            if (module == null)
            {
                response.ResponseState = ResponseStates.State_ModuleMissingError;
                response.ResponseErrorText = $"Module '{request.ManagementModuleID}' is not registered";
                return response;
            }

            var builder = new ResponseBuilder();
            builder.Response.RequestID = request.RequestID;
            try
            {
                module.HandleRequest(request, builder);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Request failed: {Request}", request);
                response.ResponseState = ResponseStates.State_ModuleError;
                response.ResponseErrorText = ex.Message;
                response.ResponseErrorInfo = new SerializableException(ex);
                return response;
            }

            response.ServiceResponses.Add(builder.Response);
            response.ResponseState = builder.Response.ResponseState;
            response.ResponseErrorText = builder.Response.ResponseErrorText;
            response.ResponseWarningsList.AddRange(builder.Response.ResponseWarningsList);
            return response;
        }
    }
}
