/*
 * Runs each Branevio call once, in order, against the serial port named by the first argument
 * (COM1 if none is given), and prints what each call returns. Commands, status and report text go
 * through files in the temp folder.
 */
using System;
using System.IO;
using MELVEZO;

// Ejemplo: recorre las llamadas de Branevio en el puerto dado (COM1, /dev/ttyS0, ...).
string puerto = args.Length > 0 ? args[0] : "COM1";
string carpeta = Path.GetTempPath();
string comandos = Path.Combine(carpeta, "comandos.txt");
string archivoStatus = Path.Combine(carpeta, "status.txt");
string archivoReporte = Path.Combine(carpeta, "reporte.txt");

Branevio impresora = new Branevio(puerto);
Console.WriteLine("StatusPort: " + impresora.StatusPort + "  ComPort: " + impresora.ComPort);
// Exit code 1 means the port did not open, and nothing is sent.
if (!impresora.StatusPort) return 1;
Console.WriteLine("CheckFprinter: " + impresora.CheckFprinter());
Console.WriteLine("SendCmd: " + impresora.SendCmd("Comando de prueba") + "  Envio: " + impresora.Envio);
File.WriteAllLines(comandos, new[] { "Linea 1", "Linea 2", "Linea 3" });
Console.WriteLine("SendFileCmd: " + impresora.SendFileCmd(comandos) + "  Estado: " + impresora.Estado);
// Any command starting with "S" gets a text frame back, which UploadStatusCmd writes to the file
// read here.
Console.WriteLine("UploadStatusCmd: " + impresora.UploadStatusCmd("S1", archivoStatus) + "  " + File.ReadAllText(archivoStatus).Trim());
// "I0X" reports the commands sent so far without clearing them.
Console.WriteLine("UploadReportCmd: " + impresora.UploadReportCmd("I0X", archivoReporte) + "  " + File.ReadAllText(archivoReporte).Trim());
Console.WriteLine("ReadFpStatus: " + impresora.ReadFpStatus() + "  Status_Error: " + impresora.Status_Error + "  Estado: " + impresora.Estado);
impresora.CloseFpctrl();
Console.WriteLine("CloseFpctrl: StatusPort " + impresora.StatusPort);
return 0;
