/*
 * Handles Mercado Pago payment webhooks. Each POST is authenticated by recomputing an HMAC-SHA256
 * over the notification id, request id and timestamp, keyed with the decrypted webhook secret. The
 * payment is then fetched from the Mercado Pago API with the configured access token, and its
 * external reference is read as an order GUID. An approved payment stores the payment id and
 * status on that order and marks it paid. Authentication failures return 401 and processing
 * exceptions return 500; every other outcome returns 200 and is recorded in the log or an order
 * note.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Orders;
using Nop.Plugin.Payments.MercadoPago.Utility;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Security;

namespace Nop.Plugin.Payments.MercadoPago.Controllers
{
    /// <summary>
    /// Receives Mercado Pago webhook notifications, verifies the HMAC signature and confirms the order.
    /// </summary>
    public class NotificationsController : Controller
    {
        /// <summary>
        /// Length of the character buffer that ReadBodyAsync fills, so at most this many characters
        /// of the body are read for logging.
        /// </summary>
        private const int MAX_BODY_BYTES = 64 * 1024;
        /// <summary>
        /// Used as an inclusive bound: a difference of exactly 300 seconds still passes.
        /// </summary>
        private const int SIGNATURE_TOLERANCE_SECONDS = 300; // 5 minutes, anti-replay window

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILogger _logger;
        private readonly IOrderService _orderService;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly ISettingService _settingService;
        private readonly IEncryptionService _encryptionService;

        public NotificationsController(
            IHttpContextAccessor httpContextAccessor,
            ILogger logger,
            IOrderService orderService,
            IOrderProcessingService orderProcessingService,
            ISettingService settingService,
            IEncryptionService encryptionService)
        {
            _httpContextAccessor = httpContextAccessor;
            _logger = logger;
            _orderService = orderService;
            _orderProcessingService = orderProcessingService;
            _settingService = settingService;
            _encryptionService = encryptionService;
        }

        /// <summary>
        /// Mercado Pago only sends the signature when a webhook secret is configured for
        /// the application; in that case we require and validate it here.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Notify()
        {
            var request = _httpContextAccessor.HttpContext.Request;

            // The body is read before any check so rejected and malformed notifications can quote
            // it in warnings. It plays no part in the signature or in locating the payment.
            var body = await ReadBodyAsync(request);

            // data.id may come in the query string as "data.id" or as "id".
            var dataId = request.Query["data.id"].ToString();
            // An empty data.id also falls back to id. If both are missing, dataId stays empty,
            // which drops the id term from the signature manifest and later ends in a 200 warning.
            if (string.IsNullOrEmpty(dataId))
                dataId = request.Query["id"].ToString();

            // Absent headers become empty strings, and an empty x-request-id simply omits its term
            // from the manifest.
            var requestId = request.Headers["x-request-id"].ToString();
            var signatureHeader = request.Headers["x-signature"].ToString();

            var settings = await _settingService.LoadSettingAsync<MercadoPagoPaymentSettings>();
            // The stored secret is decrypted only when non-empty, so an unset setting skips the
            // decryption call.
            var webhookSecret = string.IsNullOrEmpty(settings.WebhookSecret)
                ? string.Empty
                : _encryptionService.DecryptText(settings.WebhookSecret);

            if (string.IsNullOrEmpty(webhookSecret))
            {
                // Secret not configured: refuse to act on an unauthenticated webhook body.
                await _logger.WarningAsync(
                    "MercadoPago webhook: WebhookSecret is not configured; rejecting notification.");
                return Unauthorized();
            }

            // Authentication runs before the payment id is parsed, so an unsigned request never
            // reaches the Mercado Pago API or the orders.
            if (!ValidateSignature(signatureHeader, dataId, requestId, webhookSecret, out var failureReason))
            {
                await _logger.WarningAsync(
                    "MercadoPago webhook: signature validation failed (" + failureReason + "). Body:" + Truncate(body, 512));
                return Unauthorized();
            }

            // HTTP status is only used to signal delivery to MP; the actual outcome is reflected in the
            // order notes and log entries below, since webhook consumers typically retry on non-2xx.
            if (string.IsNullOrEmpty(dataId) || !long.TryParse(dataId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var paymentId))
            {
                await _logger.WarningAsync("MercadoPago webhook: missing or invalid payment id. Body:" + Truncate(body, 512));
                return Ok();
            }

            try
            {
                // Sandbox mode selects the sandbox token, and the chosen setting goes through
                // SettingsCryptoHelper before use.
                var accessToken = SettingsCryptoHelper.DecryptSetting(_encryptionService, settings.UseSandbox ? settings.AccessTokenSandbox : settings.AccessToken);
                var client = new global::MercadoPago.Client.Payment.PaymentClient();
                // The payment is fetched by id rather than read from the body, so status and
                // external reference come from the API response.
                var payment = await client.GetAsync(paymentId, new global::MercadoPago.Client.RequestOptions { AccessToken = accessToken });

                if (payment == null || string.IsNullOrEmpty(payment.ExternalReference))
                {
                    await _logger.WarningAsync($"MercadoPago webhook: payment {paymentId} could not be resolved or has no external reference.");
                    return Ok();
                }

                // The external reference must parse as a GUID because the order is looked up by
                // its GUID.
                if (!Guid.TryParse(payment.ExternalReference, out var orderGuid))
                {
                    await _logger.WarningAsync($"MercadoPago webhook: payment {paymentId} external reference is not a valid order guid ({payment.ExternalReference}).");
                    return Ok();
                }

                var order = await _orderService.GetOrderByGuidAsync(orderGuid);
                // Deleted orders are handled the same way as missing ones.
                if (order == null || order.Deleted)
                {
                    await _logger.WarningAsync($"MercadoPago webhook: order {orderGuid} not found for payment {paymentId}.");
                    return Ok();
                }

                // Any status other than approved, compared case-insensitively, only adds a private
                // order note. Repeated notifications add one note each.
                if (!string.Equals(payment.Status, "approved", StringComparison.OrdinalIgnoreCase))
                {
                    await _orderService.InsertOrderNoteAsync(new OrderNote
                    {
                        Note = $"[MercadoPago webhook] Payment {paymentId} status:{payment.Status}",
                        DisplayToCustomer = false,
                        CreatedOnUtc = DateTime.UtcNow,
                        OrderId = order.Id
                    });

                    return Ok();
                }

                // When the order cannot be marked as paid, nothing is written and the request
                // still gets 200, so later deliveries for that order leave it unchanged.
                if (_orderProcessingService.CanMarkOrderAsPaid(order))
                {
                    // The transaction fields are saved before MarkOrderAsPaidAsync. If marking as
                    // paid throws, the catch below returns 500 so MP retries, and the stored fields
                    // stay in place.
                    order.AuthorizationTransactionId = paymentId.ToString(CultureInfo.InvariantCulture);
                    order.AuthorizationTransactionResult = payment.Status;
                    await _orderService.UpdateOrderAsync(order);

                    await _orderProcessingService.MarkOrderAsPaidAsync(order);

                    await _orderService.InsertOrderNoteAsync(new OrderNote
                    {
                        Note = $"[MercadoPago webhook] Payment {paymentId} approved; order marked as paid.",
                        DisplayToCustomer = false,
                        CreatedOnUtc = DateTime.UtcNow,
                        OrderId = order.Id
                    });
                }

                return Ok();
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"MercadoPago webhook: error processing payment {paymentId}: {ex.Message}", ex);
                // Unlike the 200 outcomes above, any exception from decryption, the API call or
                // persistence produces 500.
                return StatusCode(StatusCodes.Status500InternalServerError);
            }
        }

        private static async Task<string> ReadBodyAsync(HttpRequest request)
        {
            try
            {
                // Buffering allows the stream to be rewound after reading, so later readers of the
                // request still see the body from its start.
                request.EnableBuffering();

                using var reader = new StreamReader(request.Body, Encoding.UTF8, false, 1024, leaveOpen: true);
                var buffer = new char[MAX_BODY_BYTES];
                // A single ReadAsync fills at most MAX_BODY_BYTES characters, and the count it
                // returns bounds the string built below.
                var read = await reader.ReadAsync(buffer, 0, buffer.Length);

                request.Body.Position = 0;

                return new string(buffer, 0, read);
            }
            catch
            {
                // Any read failure yields an empty string, which only changes what the warnings
                // quote.
                return string.Empty;
            }
        }

        private static bool ValidateSignature(string signatureHeader, string dataId, string requestId, string secret, out string failureReason)
        {
            failureReason = string.Empty;

            if (string.IsNullOrEmpty(signatureHeader))
            {
                failureReason = "missing x-signature";
                return false;
            }

            // Parse "ts=...,v1=..." header
            string ts = null;
            string v1 = null;

            // For a header like "ts=1700,v1=abcd" the parts are "ts=1700" and "v1=abcd". Keys and
            // values are trimmed and keys are matched case-insensitively. Unknown keys are
            // ignored, and a repeated key keeps its last value.
            foreach (var part in signatureHeader.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = part.Split('=', 2, StringSplitOptions.TrimEntries);

                // Parts without '=' are skipped instead of failing the whole header.
                if (kv.Length != 2)
                    continue;

                if (kv[0].Equals("ts", StringComparison.OrdinalIgnoreCase))
                    ts = kv[1];
                else if (kv[0].Equals("v1", StringComparison.OrdinalIgnoreCase))
                    v1 = kv[1];
            }

            if (string.IsNullOrEmpty(ts) || string.IsNullOrEmpty(v1))
            {
                failureReason = "x-signature missing ts/v1";
                return false;
            }

            // Anti-replay: reject timestamps outside a small window.
            if (!long.TryParse(ts, NumberStyles.Integer, CultureInfo.InvariantCulture, out var timestamp))
            {
                failureReason = "invalid ts";
                return false;
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // Taking the absolute difference rejects future timestamps as well as old ones. With
            // now at 1000, ts 700 passes and ts 699 fails.
            if (Math.Abs(now - timestamp) > SIGNATURE_TOLERANCE_SECONDS)
            {
                failureReason = "ts outside replay window";
                return false;
            }

            // Terms go in the fixed order id, request-id, ts, each ending in ';'. For data.id
            // "ABC", request id "r1" and ts "1700" the manifest is
            // "id:abc;request-id:r1;ts:1700;". Only the id is lowercased, and ts is used exactly
            // as sent.
            var manifest = new StringBuilder();

            if (!string.IsNullOrEmpty(dataId))
                manifest.Append($"id:{dataId.ToLowerInvariant()};");

            if (!string.IsNullOrEmpty(requestId))
                manifest.Append($"request-id:{requestId};");

            manifest.Append($"ts:{ts};");

            // The secret's UTF-8 bytes are the HMAC key and the manifest's UTF-8 bytes are the
            // message.
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
            var computed = hmac.ComputeHash(Encoding.UTF8.GetBytes(manifest.ToString()));
            var provided = v1.Trim();

            // The provided value must be valid hex of the hash length; anything else is a hard fail.
            var providedBytes = HexToBytesOrNull(provided);

            // SHA-256 yields 32 bytes, so v1 must decode to exactly 32 bytes, meaning 64 hex
            // digits in either case.
            if (providedBytes == null || providedBytes.Length != computed.Length)
            {
                failureReason = "v1 not valid hex";
                return false;
            }

            // FixedTimeEquals examines every byte wherever a difference occurs, so timing does not
            // reveal how many leading bytes matched.
            if (!CryptographicOperations.FixedTimeEquals(computed, providedBytes))
            {
                failureReason = "hmac mismatch";
                return false;
            }

            return true;
        }

        private static byte[] HexToBytesOrNull(string hex)
        {
            try
            {
                // FromHexString throws on odd length or non-hex characters. Both become null and
                // are reported as "v1 not valid hex".
                return Convert.FromHexString(hex);
            }
            catch
            {
                return null;
            }
        }

        private static string Truncate(string value, int max)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            // Returns the first max characters, so a 600-character body is logged as its first
            // 512.
            return value.Length <= max ? value : value[..max];
        }
    }
}
