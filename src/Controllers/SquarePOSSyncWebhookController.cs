/*
 * Webhook endpoint that reads the raw request body as UTF-8, together with the signature header,
 * and hands both to SquareSyncService.HandleWebhookAsync. The number that call returns becomes the
 * HTTP status. The action skips antiforgery checks and caps bodies at 1 MiB. Bad-request
 * exceptions, such as an oversized body, are answered with their own status code, while any other
 * exception is logged and answered with 200.
 */
using MelveVo.Plugin.Misc.SquarePOSSync.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Logging;
using System.Text;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Controllers;

public class SquarePOSSyncWebhookController : Controller
{
    protected readonly ILogger _logger;
    protected readonly SquareSyncService _syncService;

    public SquarePOSSyncWebhookController(ILogger logger, SquareSyncService syncService)
    {
        _logger = logger;
        _syncService = syncService;
    }

    [HttpPost]
    [IgnoreAntiforgeryToken]
    [RequestSizeLimit(1024 * 1024)]
    public async Task<IActionResult> Webhook()
    {
        try
        {
            // Buffering makes the body rewindable, and resetting Position to 0 makes the read
            // start at the first byte.
            Request.EnableBuffering();
            Request.Body.Position = 0;

            // The final true leaves Request.Body open when the reader is disposed.
            using var reader = new StreamReader(Request.Body, Encoding.UTF8, false, 4096, true);
            var body = await reader.ReadToEndAsync();
            var signatureHeader = Request.Headers[SquarePOSSyncDefaults.SignatureHeader].ToString();

            var statusCode = await _syncService.HandleWebhookAsync(body, signatureHeader);
            return StatusCode(statusCode);
        }
        catch (BadHttpRequestException exception)
        {
            return StatusCode(exception.StatusCode);
        }
        catch (Exception exception)
        {
            try
            {
                await _logger.ErrorAsync(SquarePOSSyncDefaults.SystemName + " webhook: " + exception.Message, exception);
            }
            catch
            {
                // Intentionally ignored: webhook response must remain quiet.
            }

            return Ok();
        }
    }
}
