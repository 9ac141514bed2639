/*
 * Serves the home and about pages plus authorized diagnostic endpoints that read the log, query or
 * change the minimum log level through ILogService, and download a support zip. Index and About
 * only fill the ViewBag through CustomAuthorize.SetViewBag, while the other actions carry
 * [CustomAuthorize]. The zip holds the exported configuration and every log file from the App_Data
 * log folder, all under one timestamped folder. It is built entirely in memory and returned as a
 * file download.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Mvc;
using log4net.Core;
using Unity;
using synchronizer.Security;
using synchronizer.Services;

namespace synchronizer.Controllers
{
	public class HomeController : BaseController
	{
		/// <summary>
		/// Unity sets this property after construction, so it can be used inside actions but not in
		/// the constructor.
		/// </summary>
		[Dependency] public IConfigurationExportService ConfigurationExportService { get; set; }
		private readonly ILogService logService;
		
		public HomeController(ILogService logService, IApplicationSettingsService applicationSettingsService) : base(applicationSettingsService)
		{
			this.logService = logService;
		}

		public ActionResult Index()
		{
			CustomAuthorize.SetViewBag(base.ViewBag, HttpContext);
			return View();
		}

		public ActionResult About()
		{
			CustomAuthorize.SetViewBag(base.ViewBag, HttpContext);
			return View();
		}
		
		[CustomAuthorize]
		public JsonResult Log()
		{
			// Returns the log text together with the physical log folder path, which is the same
			// folder ExportSupportPackage packs into the zip.
			var result = new
			{
				Log = logService.GetLog(),
				LogPath = HttpContext.Server.MapPath("~/App_Data/log")
			};
			return Json(result, JsonRequestBehavior.AllowGet);
		}
		
		// GET /home/exportsupportpackage
		[CustomAuthorize]
		public ActionResult ExportSupportPackage()
		{
			var memoryStream = new MemoryStream();
			// The invariant culture keeps the stamp in fixed digits: year-month-day, then hours,
			// minutes and seconds run together. This name is both the folder inside the zip and
			// the download file name.
			string subfolderPath = $"support-files-{DateTime.UtcNow.ToString("yyyy-MM-dd-HHmmss", CultureInfo.InvariantCulture)}";
			// leaveOpen is true so that disposing the archive writes the zip directory but leaves
			// memoryStream readable for the response.
			using (var zip = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
			{
				// Dump configuration into files
				using (var stream = zip.CreateEntry($"{subfolderPath}/configuration.json", CompressionLevel.Fastest)
					.Open())
				{
					ConfigurationExportService.ExportConfiguration().CopyTo(stream);
				}
				
				// packaging log files		
				string localPath = HttpContext.Server.MapPath("~/App_Data/log/");
				// The pattern "*.log*" also matches rolled files that carry a suffix after ".log".
				foreach (var logFile in Directory.GetFiles(localPath, "*.log*"))
				{
					var sourceFileInfo = new FileInfo(logFile);
					// have to do a copy because a file in directory with open handle cannot be added
					var copiedFileInfo = sourceFileInfo.CopyTo(Path.GetTempFileName(), true);
					// The entry keeps the source file's own name, not the temporary copy's name.
					zip.CreateEntryFromFile(copiedFileInfo.FullName, $"{subfolderPath}/{sourceFileInfo.Name}", CompressionLevel.Fastest);
				}
			}

			// Rewinds the stream after the archive is written; without this the response would
			// start at the end and send an empty body.
			memoryStream.Position = 0;
			string zipFileName = $"{subfolderPath}.zip";
			return File(memoryStream, System.Net.Mime.MediaTypeNames.Application.Zip, zipFileName);
		}

		// Returns
		//		bool - success/failure info
		[CustomAuthorize]
		public JsonResult SetLogLevel()
		{
			// Any exception from SetMinLogLevel becomes a Success=false JSON reply with its
			// message, instead of an error page.
			try
			{
				logService.SetMinLogLevel(Request.Form["level"]);
				return Json(new { Success = true }, JsonRequestBehavior.AllowGet);
			}
			catch (Exception ex)
			{
				return Json(new { Success = false, ErrorMessage = ex.Message }, JsonRequestBehavior.AllowGet);
			}
		}
		
		// Returns
		// {
		//		Selected : Level			// One of the levels from "Available" list
		//		Available : array[Level]	// WARN, DEBUG, INFO ...
		// }
		[CustomAuthorize]
		public JsonResult GetLogLevel()
		{
			var result = new
			{
				Selected = logService.GetMinLogLevel(),
				Available = logService.GetAllLogLevels()
			};
			return Json(result, JsonRequestBehavior.AllowGet);
		}
		
	}
	
}
