/*
 * Tests Branevio against three ports: PRINTER_PORT, where a printer answers; SILENT_PORT, where
 * nothing answers; and a device path that does not exist. Each test instance gets its own temp
 * directory. It also records every Branevio it opens, so Dispose can close them all. The printer
 * keeps its journal between tests, so the checks use EndsWith or patterns instead of exact counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MELVEZO;
using Xunit;

// The tests share one stand-in printer (stubs/with-printer), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MELVEZO.Tests
{
	public class BranevioTests : IDisposable
	{
		static readonly string Impresora = Environment.GetEnvironmentVariable("PRINTER_PORT");
		static readonly string SinImpresora = Environment.GetEnvironmentVariable("SILENT_PORT");
		readonly string carpeta = Directory.CreateTempSubdirectory().FullName;
		readonly List<Branevio> abiertas = new List<Branevio>();
		/// <summary>
		/// Every instance goes through here so that Dispose closes it, even when an assertion
		/// fails.
		/// </summary>
		Branevio Abrir(string puerto)
		{
			Branevio b = new Branevio(puerto);
			abiertas.Add(b);
			return b;
		}
		/// <summary>
		/// The result file is named after the command, inside this test's directory. TrimEnd drops
		/// the trailing newline left after the last command.
		/// </summary>
		string Reporte(Branevio b, string cmd)
		{
			string archivo = Path.Combine(carpeta, cmd);
			Assert.True(b.UploadReportCmd(cmd, archivo));
			return File.ReadAllText(archivo).TrimEnd();
		}
		public void Dispose()
		{
			// Ports are closed before the directory is deleted.
			foreach (Branevio b in abiertas) b.CloseFpctrl();
			Directory.Delete(carpeta, true);
		}
		//----------------------------------------------------------------------------------------
		[Fact]
		public void Conexion_AbreCierraYReabre()
		{
			Branevio b = Abrir(Impresora);
			Assert.True(b.StatusPort);
			Assert.Equal(Impresora, b.ComPort);
			b.CloseFpctrl();
			Assert.False(b.StatusPort);
			// CheckFprinter reopens a closed port, which is why StatusPort is true again
			// afterwards.
			Assert.True(b.CheckFprinter());
			Assert.True(b.StatusPort);
		}
		[Fact]
		public void Conexion_PuertoInexistenteNoAbre()
		{
			Assert.False(Abrir("/dev/ttyNOPE").StatusPort);
		}
		//----------------------------------------------------------------------------------------
		[Fact]
		public void CheckFprinter_SoloConImpresora()
		{
			Assert.True(Abrir(Impresora).CheckFprinter());
			// The silent port opens but gets no answer, so the check fails.
			Assert.False(Abrir(SinImpresora).CheckFprinter());
			Assert.False(Abrir("/dev/ttyNOPE").CheckFprinter());
		}
		//----------------------------------------------------------------------------------------
		[Fact]
		public void SendCmd_AceptadoYRechazado()
		{
			Branevio b = Abrir(Impresora);
			Assert.True(b.SendCmd("Venta 1"));
			Assert.Equal("Status: 00  Error: 00", b.Envio);
			// The printer rejects an empty frame with NAK, and Envio then shows error 89.
			Assert.False(b.SendCmd(""));
			Assert.Equal("Status: 00  Error: 89", b.Envio);
			Assert.False(Abrir(SinImpresora).SendCmd("Venta 1"));
		}
		//----------------------------------------------------------------------------------------
		[Fact]
		public void SendFileCmd_EnviaCadaLinea()
		{
			Branevio b = Abrir(Impresora);
			string archivo = Path.Combine(carpeta, "comandos.txt");
			File.WriteAllLines(archivo, new[] { "Archivo 1", "Archivo 2", "Archivo 3" });
			Assert.Equal(3, b.SendFileCmd(archivo));
			Assert.Equal("OK...", b.Estado);
			// The expected text runs the three commands together with no separator. EndsWith
			// allows for commands left in the journal by earlier tests.
			Assert.EndsWith("Archivo 1Archivo 2Archivo 3", Reporte(b, "I0X"));
		}
		[Fact]
		public void SendFileCmd_ArchivoInexistente()
		{
			Branevio b = Abrir(Impresora);
			Assert.Equal(-1, b.SendFileCmd(Path.Combine(carpeta, "no.txt")));
			Assert.StartsWith("Error...", b.Estado);
		}
		//----------------------------------------------------------------------------------------
		[Fact]
		public void UploadStatusCmd_EscribeElStatus()
		{
			Branevio b = Abrir(Impresora);
			string archivo = Path.Combine(carpeta, "status.txt");
			Assert.True(b.SendCmd("Total 1"));
			Assert.True(b.UploadStatusCmd("S1", archivo));
			Assert.Equal("OK...", b.Estado);
			// The count is at least 1 because the journal carries over from other tests, so only
			// its form is checked.
			Assert.Matches("^Comandos: [1-9][0-9]*Ultimo: Total 1$", File.ReadAllText(archivo).TrimEnd());
			Assert.False(Abrir(SinImpresora).UploadStatusCmd("S1", archivo));
		}
		//----------------------------------------------------------------------------------------
		[Fact]
		public void UploadReportCmd_XMuestraYZVacia()
		{
			Branevio b = Abrir(Impresora);
			Assert.True(b.SendCmd("Reporte 1"));
			Assert.EndsWith("Reporte 1", Reporte(b, "I0X"));
			// The Z report clears the journal, so the next X report is empty.
			Reporte(b, "I0Z");
			Assert.Equal("", Reporte(b, "I0X"));
			Assert.False(Abrir(SinImpresora).UploadReportCmd("I0X", Path.Combine(carpeta, "sin")));
		}
		//----------------------------------------------------------------------------------------
		[Fact]
		public void ReadFpStatus_DecodificaStatusYError()
		{
			Branevio b = Abrir(Impresora);
			Assert.True(b.SendCmd("Lectura 1"));
			Assert.True(b.ReadFpStatus());
			// Status 05 means the journal has commands, and error 00 follows an accepted frame.
			// After the rejected empty command below, the printer reports error 01.
			Assert.Equal("05   00", b.Status_Error);
			Assert.False(b.SendCmd(""));
			Assert.True(b.ReadFpStatus());
			Assert.Equal("05   01", b.Status_Error);
			Branevio sin = Abrir(SinImpresora);
			Assert.False(sin.ReadFpStatus());
			// With no answer at all, Status_Error reads "00   89".
			Assert.Equal("00   89", sin.Status_Error);
		}
	}
}
