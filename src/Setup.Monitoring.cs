/*
 * Sets up network printers and the monitoring app on this PC. The standalone install finds the
 * monitoring executable or installs it with a silent MSI. It then writes an embedded helper beside
 * the executable, passes the helper a JSON config and reads back a JSON result. The site check
 * sets the siteNoTintec and siteHasTintec flags for later steps. Printer search and manual add
 * both check the shared busy flag, and a running search owns printerSearchCts until its finally
 * block clears it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal partial class Setup : Form
{
	/// <summary>
	/// Blocking work runs in background tasks. Any exception ends in a single message box, and the
	/// monitoring screen opens only when every step succeeded.
	/// </summary>
	private async Task InstallTintecStandalone ()
	{
		if (busy)
		{
			return;
		}
		string installedLocation = "";
		bool done = false;
		try
		{
			try
			{
				// Busy is set before the first await, so a second click returns at the check above.
				Busy(true, "틴텍 단독 설치 준비 중...");
				tintecCredentials = FindCredentialFile(tintecCredentials);
				// The check runs off the UI thread, and a false result stops the install before
				// anything is written.
				bool stopped = await Task.Run(() => CloseMonitoringWindows(out string remaining));
				if (!stopped)
				{
					throw new InvalidOperationException("실행 중인 틴텍을 알림 영역에서 종료한 뒤 단독 설치를 눌러 주세요.");
				}
				string location = MonitoringLocation(tintecLocation.Text, DateTime.Now);
				// Each run gets its own folder, named to the millisecond, which holds that run's
				// MSI log, config.json and result.json.
				string workDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeldaTia", "Monitoring", "Standalone-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff"));
				Directory.CreateDirectory(workDirectory);
				string monitoringExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tinteccnc\\TnboxMps\\TnboxMpsMonitoringApp.exe");
				if (!File.Exists(monitoringExe))
				{
					string x86Exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Tinteccnc\\TnboxMps\\TnboxMpsMonitoringApp.exe");
					if (File.Exists(x86Exe))
					{
						monitoringExe = x86Exe;
					}
				}
				if (!File.Exists(monitoringExe))
				{
					string installer = PackageSettings.Resolve("Tools/TnboxMpsInstaller_ko.msi");
					if (!File.Exists(installer))
					{
						throw new FileNotFoundException("틴텍 설치 파일이 없습니다. Tools 폴더를 확인하세요.");
					}
					Busy(true, "틴텍 단독 설치 중...");
					DateTime installStarted = DateTime.Now;
					int installCode = await RunMonitoringProcess("msiexec.exe", "/i " + Quote(installer) + " /qn /norestart /L*v " + Quote(Path.Combine(workDirectory, "msi.log")), workDirectory);
					// 3010 is the Windows Installer code for success with a restart needed, so it
					// counts as installed; any other non-zero code aborts.
					if (installCode != 0 && installCode != 3010)
					{
						throw new InvalidOperationException("틴텍 설치 실패 (코드 " + installCode + ")");
					}
					// The MSI may have chosen the 32-bit Program Files folder, so both are rechecked.
					if (!File.Exists(monitoringExe))
					{
						monitoringExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Tinteccnc\\TnboxMps\\TnboxMpsMonitoringApp.exe");
					}
					if (!File.Exists(monitoringExe))
					{
						throw new FileNotFoundException("설치 후 틴텍 실행 파일을 찾지 못했습니다.");
					}
					// Only app processes started at or after installStarted are ended, so
					// instances that were running before the install are left alone.
					foreach (Process process in Process.GetProcessesByName("TnboxMpsMonitoringApp"))
					{
						using (process)
						{
							if (process.StartTime >= installStarted)
							{
								process.Kill();
								process.WaitForExit();
							}
						}
					}
				}
				Busy(true, "틴텍 자동 로그인 · 설치장소: " + location);
				string standaloneExe = Path.Combine(Path.GetDirectoryName(monitoringExe), "TeldaTia.TnboxStandalone.exe");
				// The embedded helper overwrites any earlier copy next to the app and gets the
				// app's .config under its own name.
				using (Stream sourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TeldaTia.TnboxStandalone.exe"))
				{
					using (FileStream fileStream = File.Create(standaloneExe))
					{
						sourceStream.CopyTo(fileStream);
					}
				}
				File.Copy(monitoringExe + ".config", standaloneExe + ".config", true);
				string configPath = Path.Combine(workDirectory, "config.json");
				string resultPath = Path.Combine(workDirectory, "result.json");
				File.WriteAllText(configPath, json.Serialize(new { TintecLocation = location }));
				int exitCode = await RunMonitoringProcess(standaloneExe, Quote(tintecCredentials) + " " + Quote("") + " " + Quote(resultPath) + " " + Quote(configPath), Path.GetDirectoryName(monitoringExe));
				// A missing result file counts as failure, as do a non-zero exit code and a
				// Success value that is absent or false; the helper's Message, when present,
				// becomes the error text.
				Dictionary<string, object> result = File.Exists(resultPath) ? json.Deserialize<Dictionary<string, object>>(File.ReadAllText(resultPath)) : null;
				if (exitCode != 0 || result == null || !result.ContainsKey("Success") || !Convert.ToBoolean(result["Success"]))
				{
					throw new InvalidOperationException((result != null && result.ContainsKey("Message")) ? Convert.ToString(result["Message"]) : "틴텍 단독 설치 결과를 확인하지 못했습니다.");
				}
				object accountChanged;
				// The change is logged only when AccountChanged deserialised as a real bool true.
				if (result.TryGetValue("AccountChanged", out accountChanged) && accountChanged is bool && (bool)accountChanged)
				{
					log.AppendText("모니터링: 기존 계정을 새 계정으로 바꿈" + Environment.NewLine);
				}
				log.AppendText("틴텍 단독 설치·로그인 완료 · 설치장소: " + location + Environment.NewLine);
				done = true;
				installedLocation = location;
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, "틴텍 단독 설치");
			}
		}
		finally
		{
			Busy(false, done ? "틴텍 단독 설치·로그인 완료 · 화면 여는 중" : "틴텍 단독 설치 미완료");
		}
		// The screen opens after Busy is released, and the status line is written last, so its
		// text replaces the one given to Busy.
		if (done)
		{
			openMonitoring.PerformClick();
			status.Text = "틴텍 단독 설치·로그인 완료 · 설치장소: " + installedLocation;
		}
	}

	private async Task<bool> CheckSiteMonitoring (bool logOnly)
	{
		// Both flags and the notes are reset first, so results from an earlier check never carry
		// over.
		siteNoTintec = false;
		siteHasTintec = false;
		monitoringNotes.Clear();
		string companyName = (company != null) ? company.Name : "";
		string place = (tintecLocation.Text ?? "").Trim();
		status.Text = "모니터링(틴텍) PC 확인 중...";
		List<SitePc> sitePcs = await Task.Run(() => AskSiteTintec(companyName, place));
		// A failed lookup only adds a note; the method returns true on every path.
		if (sitePcs == null)
		{
			Note("모니터링 확인: NAS 에서 확인하지 못했습니다 (설치는 그대로 진행)" + Environment.NewLine);
			return true;
		}
		sitePcs = sitePcs.FindAll((SitePc p) => p.SameSite);
		bool localInstalled = LocalTintecInstalled();
		List<SitePc> installed = sitePcs.FindAll((SitePc p) => p.Installed);
		// An offline PC is described as off, whatever its other flags say.
		Func<SitePc, string> describe = (SitePc p) => p.Pc + " · " + ((!p.Online) ? "PC 꺼짐" : ((p.Running && !p.Error) ? "동작 중" : "틴텍 이상")) + " (같은 업체·장소)";
		foreach (SitePc current in installed)
		{
			Note("모니터링 확인: " + describe(current) + Environment.NewLine);
		}
		if (localInstalled)
		{
			Note("모니터링 확인: 이 PC 에 틴텍이 설치돼 있습니다" + Environment.NewLine);
		}
		// Monitoring is wanted only when the checkbox is ticked and a place is typed.
		bool wantsTintec = tintec.Checked && place.Length > 0;
		if (installed.Count == 0 && !localInstalled)
		{
			Note("모니터링 확인: 이 현장에서 모니터링(틴텍) PC 를 찾지 못했습니다 (NAS 에 보고된 PC " + sitePcs.Count + "대)" + Environment.NewLine);
			// siteNoTintec is set when no same-site PC and not this PC has the app, monitoring
			// isn't wanted, and this isn't a log-only check.
			siteNoTintec = !wantsTintec && !logOnly;
		}
		List<SitePc> running = installed.FindAll((SitePc p) => p.Online && p.Running && !p.Error);
		// siteHasTintec requires another same-site PC that is online and running without error
		// while this PC lacks the app; a log-only check never sets either flag.
		if (!logOnly && wantsTintec && running.Count > 0 && !localInstalled)
		{
			siteHasTintec = true;
			Note("모니터링 확인: 이미 동작 중인 PC 가 있어 이 PC 에는 모니터링을 설치하지 않습니다 (프린터만 설치)" + Environment.NewLine);
		}
		return true;
	}

	private async void InlinePrinterSearch (string otherPrefix)
	{
		// A call during a running search acts as a stop button: it cancels and returns, and the
		// first call's finally block does the cleanup.
		if (printerSearchCts != null)
		{
			printerSearchCts.Cancel();
			return;
		}
		if (busy)
		{
			return;
		}
		RefreshCurrentNetwork();
		PrinterNetwork network = currentNetwork.SelectedItem as PrinterNetwork;
		if (network == null)
		{
			MessageBox.Show(this, "사용 중인 IPv4 네트워크가 없습니다. 유선 또는 Wi-Fi 연결 후 새로고침을 눌러 주세요.", "프린터 검색");
			return;
		}
		// otherPrefix is used as given, with the trailing dot that AddManualPrinter adds.
		string prefix = otherPrefix ?? network.Prefix;
		printerSearchCts = new CancellationTokenSource();
		int countBefore = targets.Items.Count;
		log.AppendText("PC 네트워크: " + network + " · " + prefix + "1~254 검색" + ((otherPrefix != null) ? " (다른 대역)" : "") + Environment.NewLine);
		Busy(true, "프린터 검색 중... " + prefix + "1~254");
		// The button stays enabled during the search and is relabelled so that pressing it stops
		// the search.
		findRange.Enabled = true;
		findRange.Text = "검색 중지";
		try
		{
			try
			{
				// Exceptions, cancellation included, are swallowed so the finally block always
				// restores the UI.
				await PrinterSearch.Search(prefix, 1, 254, printerSearchCts.Token, AddFoundTarget, UpdatePrinterSearchProgress);
			}
			catch
			{
			}
		}
		finally
		{
			CancellationTokenSource searchCts = printerSearchCts;
			// The field is cleared before disposal so a new search can start and a later press
			// can't cancel a disposed source.
			printerSearchCts = null;
			if (searchCts != null)
			{
				searchCts.Dispose();
			}
			// The form may have closed during the await.
			if (!IsDisposed)
			{
				findRange.Text = "프린터 검색";
				int added = targets.Items.Count - countBefore;
				Busy(false, (added > 0) ? ("검색 완료 · " + added + "대 추가 (총 " + targets.Items.Count + "대)") : "검색 완료 · 새 프린터 없음");
			}
		}
	}

	private async void AddManualPrinter ()
	{
		if (busy)
		{
			return;
		}
		string[] parts = (manualLast.Text ?? "").Trim().Split(new[] { '.', ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
		if (parts.Length == 3 || parts.Length == 4)
		{
			List<int> octets = new List<int>();
			foreach (string s in parts)
			{
				int value;
				if (int.TryParse(s, out value) && value >= 0 && value <= 255)
				{
					octets.Add(value);
				}
			}
			// A part that fails to parse or lies outside 0..255 makes the count differ from the
			// number of parts; the first octet must be 1..223 and a full address's last octet
			// 1..254.
			if (octets.Count != parts.Length || octets[0] < 1 || octets[0] > 223 || (parts.Length == 4 && (octets[3] < 1 || octets[3] > 254)))
			{
				MessageBox.Show(this, "IP 주소를 확인하세요. 예: 192.168.0.242", "수동 추가");
				manualLast.Focus();
				return;
			}
			if (parts.Length == 3)
			{
				manualLast.Text = "";
				InlinePrinterSearch(octets[0] + "." + octets[1] + "." + octets[2] + ".");
				return;
			}
			string full = string.Join(".", octets);
			Busy(true, full + " 프린터 확인 중...");
			string model = null;
			bool responds = false;
			try
			{
				try
				{
					// Read errors become null, and the print check with 1500 as its timeout runs
					// only when no model was identified.
					model = await Task.Run(() =>
					{
						try
						{
							return PrinterSearch.ReadModel(full);
						}
						catch
						{
							return null;
						}
					});
					if (!PrinterSearch.IsIdentified(model))
					{
						responds = await PrinterSearch.CanPrint(full, 1500);
					}
				}
				catch
				{
				}
			}
			finally
			{
				Busy(false, PrinterSearch.IsIdentified(model) ? (full + " · " + model) : (responds ? (full + " · 응답 있음 (모델 미확인)") : (full + " · 응답 없음")));
			}
			// With neither a model nor a response, the address is added only after the user
			// confirms.
			if (!PrinterSearch.IsIdentified(model) && !responds && MessageBox.Show(this, full + " 에서 응답이 없습니다.\r\n프린터가 켜져 있는지, 이 PC에서 그 대역으로 연결되는지 확인하세요.\r\n\r\n그래도 목록에 추가할까요?", "수동 추가", MessageBoxButtons.YesNo) != DialogResult.Yes)
			{
				return;
			}
			log.AppendText("수동 추가(전체 IP): " + full + " · " + (PrinterSearch.IsIdentified(model) ? model : (responds ? "응답 있음, 모델 미확인" : "응답 없음")) + Environment.NewLine);
			AddDetectedTarget(full, PrinterSearch.IsIdentified(model) ? model : "수동 입력");
			manualLast.Text = "";
			return;
		}
		// Reached with one, two or more than four parts; only a plain number 1..254 passes, e.g.
		// 42 on prefix 192.168.0. gives 192.168.0.42.
		RefreshCurrentNetwork();
		PrinterNetwork network = currentNetwork.SelectedItem as PrinterNetwork;
		if (network == null)
		{
			MessageBox.Show(this, "사용 중인 IPv4 네트워크가 없습니다. 새로고침을 눌러 주세요.", "수동 추가");
			return;
		}
		int lastOctet;
		if (!int.TryParse((manualLast.Text ?? "").Trim(), out lastOctet) || lastOctet < 1 || lastOctet > 254)
		{
			MessageBox.Show(this, "IP 뒷자리(1~254) 또는 전체 IP(예 192.168.0.242)를 입력하세요.\r\n앞 세 자리(예 192.168.0)만 넣으면 그 대역을 검색합니다.", "수동 추가");
			manualLast.Focus();
			return;
		}
		AddDetectedTarget(network.Prefix + lastOctet, "수동 입력");
		manualLast.Text = "";
	}
}
