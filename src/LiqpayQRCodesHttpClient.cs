using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Security;
using LiqpayQRCodesPlugin.Properties;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LiqpayQRCodesPlugin
{
	// Пристрій для відправки та отримання даних/команд через https.
	//
	// Архітектура: два фонові цикли (configTask і syncTask) стартують одразу
	// в конструкторі й працюють до Dispose(). Кожен цикл ізольований через
	// try/catch — виняток одного циклу не може завалити процес або зупинити інший цикл.
	//
	// Стійкість до мережевих проблем:
	//   * ServicePointManager.SecurityProtocol = Tls12. На .NET Framework 4.5/4.6 за замовчуванням
	//     вмикався лише Tls (1.0), який більшість серверів уже відхиляє — через це
	//     запити тихо зависали.
	//   * Static HttpClient з Timeout = 15с — спільний для інстансів.
	//   * У кожному запиті — до 2 спроб із короткою паузою, якщо збій схожий на тимчасовий.
	//   * Будь-який виняток логується з повним ланцюжком InnerException та типом
	//     SocketError/WebExceptionStatus, щоб у лозі було видно, чому .NET відмовляє —
	//     DNS, таймаут, TLS-handshake, скидання з'єднання тощо.
	//   * Логічні помилки (HTTP 4xx, поганий JSON) логуються з тілом відповіді.
	public class LiqpayQRCodesHttpClient : IDisposable
	{
		public static string LIQPAYQR_API_TOKEN = "YOUR_API_TOKEN";
		public const string LIQPAYQR_API_URL = "https://backend.payments.example/api";
		// Інтервал інших запитів, сек
		public const int    LIQPAYQR_CHECK_INTERVAL = 5;
		// Інтервал синхронної передачі даних
		public const int    LIQPAYQR_SYNC_INTERVAL = 20;

		private const int HTTP_TIMEOUT_SECONDS = 15;
		private const int HTTP_MAX_ATTEMPTS = 2;
		private const int HTTP_RETRY_DELAY_MS = 1000;
		private const int LOG_EVERY_N_FAILURES = 12;   // при опитуванні раз на 5 с — не частіше одного логу на хвилину про один endpoint
		private const int RESPONSE_SNIPPET_LENGTH = 300;

		// Static — спільний для всіх інстансів плагіна.
		private static HttpClient CreateHttpClient()
		{
			var client = new HttpClient { Timeout = TimeSpan.FromSeconds(HTTP_TIMEOUT_SECONDS) };
			client.DefaultRequestHeaders.UserAgent.ParseAdd("LiqpayQRCodesPlugin/1.0");
			return client;
		}

		/// <summary>
		/// One HttpClient is shared by all instances. Its 15 s Timeout applies to each request.
		/// </summary>
		private static readonly HttpClient httpClient = CreateHttpClient();

		private LiqpayQRCodesPlugin     plugin;
		private string                  companyClientId;
		private string                  companyOrgId;
		private readonly CancellationTokenSource cts = new CancellationTokenSource();
		private Task                    configTask;
		private Task                    syncTask;

		public volatile  CompanyConfigurationResponse companyConfiguration = new CompanyConfigurationResponse();
		public           bool                         peered;
		public           string                       peeringCode;
		private          bool                         synchronizedAtLeastOnce;
		private          bool                         pointsOfSaleLogged;
		// Лічильники невдач поспіль для кожного endpoint.
		private readonly ConcurrentDictionary<string, int> failureCounters = new ConcurrentDictionary<string, int>();

		public LiqpayQRCodesHttpClient(LiqpayQRCodesPlugin plugin)
		{
			// .NET Framework 4.5/4.6 не вмикає TLS 1.2 за замовчуванням, а сучасні сервери
			// це вимагають і блокують менші версії — запити без цього тихо зависали.
			ServicePointManager.SecurityProtocol =
				SecurityProtocolType.Tls12;
				
			this.plugin = plugin;
			// Both ids are read once at construction and are not refreshed while the client lives.
			this.companyClientId = PluginContext.Operations.GetHostRestaurant().IikoUid;
			this.companyOrgId = PluginContext.Operations.GetHostRestaurant().CrmId.ToString();

			CancellationToken token = cts.Token;

			// Два окремі цикли, щоб конфіг і дані йшли з різною частотою
			// і щоб зависання/відмова одного не зупиняло інший.
			configTask = Task.Run(() => RunLoopAsync("company-configuration", companyConfigurationRequest, LIQPAYQR_CHECK_INTERVAL, 0, token));
			// Sync starts 5 s after the config loop, which gives the first configuration a chance
			// to arrive before the Peered check.
			syncTask = Task.Run(() => RunLoopAsync("company-data-sync", companyDataSync, LIQPAYQR_SYNC_INTERVAL, 5000, token));
		}

		// Цикл: виконати action → зачекати intervalSeconds. Кожна ітерація в своєму try/catch —
		// один кидок не вбє цикл, бо наступний запит повинен відбутись, навіть якщо попередній впав.
		private async Task RunLoopAsync(string name, Func<Task> action, int intervalSeconds, int initialDelayMs, CancellationToken ct)
		{
			try
			{
				if (initialDelayMs > 0)
					await Task.Delay(initialDelayMs, ct).ConfigureAwait(false);

				while (!ct.IsCancellationRequested)
				{
					try
					{
						await action().ConfigureAwait(false);
					}
					catch (OperationCanceledException) when (ct.IsCancellationRequested)
					{
						return;
					}
					catch (Exception ex)
					{
						PluginContext.Log.Error($"[LiqpayQR] Непередбачена помилка в циклі '{name}': {DescribeException(ex)}");
					}
					// The pause starts after the action finishes, so the real period is the
					// request time plus the interval.
					await Task.Delay(intervalSeconds * 1000, ct).ConfigureAwait(false);
				}
			}
			catch (OperationCanceledException)
			{
				// Скасування під час Task.Delay — нормальне завершення циклу.
			}
		}

		// Получение настроек компании
		public async Task companyConfigurationRequest()
		{
			#region Request
			var values = new Dictionary<string, string>
			{
				{ "ocid", composeOCID() }
			};
			string responseContent = await PostFormAsync("company-configuration", values, cts.Token).ConfigureAwait(false);
			if (responseContent == null)
				return;
			#endregion

			#region Response
			try
			{
				var parsed = JsonConvert.DeserializeObject<CompanyConfigurationResponse>(responseContent);
				if (parsed != null)
				{
					// The reference is replaced only on a successful parse, so a failed or empty
					// response keeps the last known configuration.
					this.companyConfiguration = parsed;
				}
				else
				{
					PluginContext.Log.Error("[LiqpayQR] company-configuration: сервер повернув порожню відповідь");
				}
			}
			catch (JsonException ex)
			{
				PluginContext.Log.Error(
					$"[LiqpayQR] company-configuration: некоректний JSON у відповіді. {ex.Message}. Відповідь: {Snippet(responseContent)}");
			}
			#endregion
		}

		// Синхронізація даних компанії
		public async Task companyDataSync()
		{
			// companyConfiguration starts as a default object with Peered false. Nothing is sent
			// until a fetched configuration reports peered.
			if (!companyConfiguration.Peered)
				return;

			string companyData;
			try
			{
				companyData = composeCompanyDataRequest();
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error($"[LiqpayQR] Помилка формування даних для синхронізації: {DescribeException(ex)}");
				return;
			}

			var values = new Dictionary<string, string>
			{
				{ "ocid", composeOCID() },
				{ "data", companyData }
			};
			string responseContent = await PostFormAsync("company-data-sync", values, cts.Token).ConfigureAwait(false);
			if (responseContent != null)
			{
				synchronizedAtLeastOnce = true;
			}
		}

		// Відправка POST-запиту з повторними спробами на тимчасових збоях (мережа, таймаут, 5xx).
		// Кожна неудача записується в лог з типом винятку та повним ланцюжком InnerException —
		// це дозволяє відрізняти DNS-неможливість, таймаут, TLS-handshake і ін.
		private async Task<string> PostFormAsync(string endpoint, Dictionary<string, string> fields, CancellationToken ct)
		{
			// The API token is part of the URL path, not a header.
			string url = $"{Settings.Default.LIQPAYQR_API_URL}/{endpoint}/{LIQPAYQR_API_TOKEN}";
			string lastError = null;

			for (int attempt = 1; attempt <= HTTP_MAX_ATTEMPTS; attempt++)
			{
				bool retriable = false;
				try
				{
					// The content is built inside the loop because the using disposes it after
					// each attempt, so a retry needs a fresh instance.
					using (var content = new FormUrlEncodedContent(fields))
					using (HttpResponseMessage response = await httpClient.PostAsync(url, content, ct).ConfigureAwait(false))
					{
						// The body is read before the status check so that error responses can be
						// logged with their content.
						string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
						if (response.IsSuccessStatusCode)
						{
							RegisterSuccess(endpoint);
							return body;
						}

						int status = (int)response.StatusCode;
						lastError = $"HTTP {status} {response.ReasonPhrase}. Відповідь: {Snippet(body)}";
						retriable = status >= 500 || status == (int)HttpStatusCode.RequestTimeout
							|| status == 429; // TooManyRequests
					}
				}
				catch (OperationCanceledException) when (ct.IsCancellationRequested)
				{
					throw;
				}
				catch (OperationCanceledException)
				{
					// Таймаут нашого клієнта (HTTP_TIMEOUT_SECONDS)
					lastError = $"Таймаут запиту ({HTTP_TIMEOUT_SECONDS} с). Сервер не відповів вчасно";
					retriable = true;
				}
				catch (HttpRequestException ex)
				{
					// Мережева помилка: DNS, TCP, TLS — зазвичай тимчасова
					lastError = $"Мережева помилка: {DescribeException(ex)}";
					retriable = true;
				}
				catch (Exception ex)
				{
					// Непередбачена помилка — не ретраїмо
					lastError = $"Несподівана помилка: {DescribeException(ex)}";
					retriable = false;
				}

				// With 2 attempts there is at most one retry. The worst case per request is 15 s +
				// 1 s + 15 s = 31 s. Responses of 4xx other than 408 and 429 fail on the first
				// attempt.
				if (!retriable || attempt == HTTP_MAX_ATTEMPTS)
				{
					RegisterFailure(endpoint, attempt, lastError);
					return null;
				}
				// Cancellation during this delay throws, and RunLoopAsync treats that as a normal
				// stop.
				await Task.Delay(HTTP_RETRY_DELAY_MS, ct).ConfigureAwait(false);
			}
			return null;
		}

		private void RegisterSuccess(string endpoint)
		{
			int previous;
			// Removing the counter resets the streak. A recovery message is logged only if there
			// was at least one failure before.
			if (failureCounters.TryRemove(endpoint, out previous) && previous > 0)
			{
				PluginContext.Log.Info($"[LiqpayQR] {endpoint}: зв'язок із сервером відновлено (було невдач поспіль: {previous})");
			}
		}

		private void RegisterFailure(string endpoint, int attempts, string error)
		{
			int count = failureCounters.AddOrUpdate(endpoint, 1, (_, c) => c + 1);
			// Logs the first failure of a streak and then every 12th (counts 1, 12, 24, ...). A
			// success resets the streak.
			if (count == 1 || (count % LOG_EVERY_N_FAILURES) == 0)
			{
				PluginContext.Log.Error(
					$"[LiqpayQR] {endpoint}: не вдалося зв'язатися із сервером {Settings.Default.LIQPAYQR_API_URL} " +
					$"(спроб у запиті: {attempts}, невдач поспіль: {count}). {error}");
			}
		}

		// Опис винятку з ланцюжком InnerException (до 6 рівнів).
		// Кожен рівень: [TypeName]: [Message] [SocketError/WebExceptionStatus]
		private static string DescribeException(Exception ex)
		{
			var sb = new StringBuilder();
			int depth = 0;
			Exception e = ex;
			// The depth is capped at 6 so that a long or cyclic inner chain cannot grow the log
			// line without bound.
			while (e != null && depth < 6)
			{
				if (depth > 0) sb.Append(" -> ");
				sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
				if (e is System.Net.Sockets.SocketException se)
					sb.Append($" [SocketError={se.SocketErrorCode}, Code={se.ErrorCode}]");
				if (e is WebException we)
					sb.Append($" [WebExceptionStatus={we.Status}]");
				e = e.InnerException;
				depth++;
			}
			return sb.ToString();
		}

		private static string Snippet(string text)
		{
			if (string.IsNullOrEmpty(text))
				return "<порожньо>";
			// Прибираємо переноси рядків, заміна фігурних дужок — чистіше для перегляду в журналі
			text = text.Replace('\r', ' ').Replace('\n', ' ').Replace('{', '(').Replace('}', ')');
			// Text longer than 300 characters is cut to the first 300 plus "...". For example, a
			// 500-character body logs as 303 characters.
			return text.Length <= RESPONSE_SNIPPET_LENGTH ? text : text.Substring(0, RESPONSE_SNIPPET_LENGTH) + "...";
		}

		public string composeOCID()
		{
			// The format is org CRM id, host restaurant IikoUid and terminal group id, joined by
			// commas. It is recomputed on every request from values read in the constructor.
			return this.companyOrgId + "," + this.companyClientId + $",{this.plugin.TERMINALS_GROUP.Id}";
		}

		public string composeCompanyDataRequest()
		{	
			var sections = PluginContext.Operations.GetRestaurantSections();
			var halls = sections.Select(section => new
			{
				id = section.Id,
				name = section.Name,
				tables = section.Tables.Select(table => new
				{
					id = table.Id.ToString(),
					name = table.Name,
					code = table.Number.ToString()
				}).ToList()
			}).ToList();

			var pointsOfSale = PluginContext.Operations.GetTerminalsGroupPointsOfSale(this.plugin.TERMINALS_GROUP);

			// Point-of-sale details are logged only on the first call that reaches this point. The
			// flag is set further down once the receivers have been built.
			bool logDetails = !pointsOfSaleLogged;

			if (logDetails)
			{
				string logOutput;
				if (pointsOfSale == null || pointsOfSale.Count == 0)
				{
					logOutput = "Точки продажу не знайдені";
				}
				else
				{
					var names = pointsOfSale.Select(pos => pos.Name);
					logOutput = "Точки продажу для " + this.plugin.TERMINALS_GROUP + ": " + string.Join(", ", names);
				}
				PluginContext.Log.Info(logOutput);
			}

			// A point of sale becomes a receiver only if its name splits on '/' into exactly two
			// parts and the trimmed second part is one or more digits. For example, "Cafe / 12345678"
			// gives name "Cafe" and okpo "12345678". A name with no slash or with two slashes is
			// skipped.
			var actualReceivers = (pointsOfSale ?? Enumerable.Empty<Resto.Front.Api.Data.Organization.IPointOfSale>()).SelectMany(pos =>
			{
				string logOutput = $"\n{pos.Name} ({pos.Id}):\n";
				string[] parts = pos.Name.Split('/');
				logOutput += $"\t- Parts detected: {parts.Count()}\n";
				if (parts.Count() != 2)
				{
					if (logDetails) PluginContext.Log.Info(logOutput);
					return Enumerable.Empty<Receiver>();
				}

				string name = parts[0].Trim();
				string okpo = parts[1].Trim();

				logOutput += $"\t- name={name}, okpo={okpo}\n";
				if (okpo.Length == 0 || okpo.Count(char.IsDigit) != okpo.Length)
				{
					logOutput += "\t- okpo is NOT digital. Skipped.\n";
					if (logDetails) PluginContext.Log.Info(logOutput);
					return Enumerable.Empty<Receiver>();
				}
				if (logDetails) PluginContext.Log.Info(logOutput);
				return new[] { new Receiver(pos.Id, name, okpo) };
			}).ToList();

			if (logDetails) pointsOfSaleLogged = true;

			// The receiver list is replaced on every sync attempt, even if the upload that follows
			// fails.
			this.plugin.ACTUAL_RECEIVERS = actualReceivers;

			// Only waiters with a non-empty cell phone are sent. The Select is deferred and runs
			// during serialization.
			var waiters = PluginContext.Operations.GetUsers(false)
				.Where(u => u.Type == UserType.WAITER && u.CellPhone != String.Empty && u.CellPhone != null)
				.ToList()
				.Select(waiter => new
				{
					id = waiter.Id,
					fio = waiter.Name,
					phone = waiter.CellPhone,
				});

			var data = new
			{
				halls = halls,
				receivers = actualReceivers,
				waiters = waiters,
			};
			// The JSON is sent as the "data" form field alongside "ocid".
			return JsonConvert.SerializeObject(data, Formatting.Indented);
		}

		public void Dispose()
		{
			try { cts.Cancel(); } catch { /* ignore */ }
			try
			{
				// Waits at most 2 s for both loops to stop. The catch absorbs AggregateException
				// from cancelled tasks.
				Task.WaitAll(new[] { configTask, syncTask }.Where(t => t != null).ToArray(), TimeSpan.FromMilliseconds(2000));
			}
			catch { /* ignore — таски могли завершитись OperationCanceledException — норма */ }
			cts.Dispose();
		}

		#region Data Model

		public class CompanyConfigurationResponse
		{
			public bool                  Result   { get; set; }
			public bool                  Peered   { get; set; }
			public string                Code     { get; set; }
			public CompanyConfiguration  Company  { get; set; }
		}

		public class CompanyConfiguration
		{
			public int    id             { get; set; }
			public string title          { get; set; }
			public long   TgChatId       { get; set; }
			public EventsConfiguration Events { get; set; }
		}

		public class EventsConfiguration
		{
			public ManagedEventConfiguration   BeforeDeletePrintedItems { get; set; }
			public ManagedEventConfiguration   BeforeDeleteOrder        { get; set; }
			public UnmanagedEventConfiguration OrderStorned             { get; set; }
			public UnmanagedEventConfiguration OrderBillCancelled       { get; set; }
		}

		public class ManagedEventConfiguration
		{
			/// <summary>
			/// If the JSON omits "Enabled", it stays true.
			/// </summary>
			public bool Enabled               { get; set; } = true;
			[JsonProperty("approve_timeout")]
			public bool ApproveTimeout        { get; set; }
			[JsonProperty("write_to_journal_only")]
			public bool WriteToJournalOnly    { get; set; }
		}

		public class UnmanagedEventConfiguration
		{
			public bool Enabled               { get; set; } = true;
			[JsonProperty("write_to_journal_only")]
			public bool WriteToJournalOnly    { get; set; }
		}
		#endregion
	}
}
