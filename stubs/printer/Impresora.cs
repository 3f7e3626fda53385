// Stand-in for the fiscal printer, a device these machines lack. It opens its end of a serial line
// (the path given as its argument) and answers byte by byte as Branevio reads: ENQ with its status
// and error bytes, a framed command with ACK or NAK, a status request ("S...") with a text frame,
// an X or Z report ("I0X", "I0Z") with ACK and, on the host's ACK, a frame of its journal.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MELVEZO.Stubs
{
	public static class Impresora
	{
		const byte ENQ = 5, STX = 2, ETX = 3, ACK = 6, NAK = 0x15;
		static FileStream linea;
		static List<string> diario = new List<string>();
		static byte error = 0x40;
		public static void Main(string[] args)
		{
			linea = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
			int b;
			while ((b = linea.ReadByte()) >= 0)
			{
				if (b == ENQ) Trama(new[] { Status(), error });
				else if (b == STX) Comando();
				// Any other byte, such as the host's closing ACK, is ignored.
			}
		}
		// 0x60 decodes as status "04" (empty journal), 0x61 as "05".
		static byte Status()
		{
			return (byte)(diario.Count == 0 ? 0x60 : 0x61);
		}
		// The XOR of every byte of the data, then of ETX, as Branevio's Do_XOR makes it.
		static byte Lrc(byte[] datos)
		{
			byte lrc = ETX;
			foreach (byte d in datos) lrc ^= d;
			return lrc;
		}
		static void Comando()
		{
			List<byte> cmd = new List<byte>();
			int b;
			while ((b = linea.ReadByte()) >= 0 && b != ETX) cmd.Add((byte)b);
			int lrc = linea.ReadByte();
			if (cmd.Count == 0 || Lrc(cmd.ToArray()) != lrc)
			{
				error = 0x41;
				Enviar(NAK);
				return;
			}
			error = 0x40;
			string texto = Encoding.ASCII.GetString(cmd.ToArray());
			if (texto.StartsWith("S"))
			{
				Trama(Encoding.ASCII.GetBytes("Comandos: " + diario.Count + "\nUltimo: " + (diario.Count == 0 ? "" : diario[diario.Count - 1])));
			}
			else if (texto == "I0X" || texto == "I0Z")
			{
				Enviar(ACK);
				while ((b = linea.ReadByte()) >= 0 && b != ACK) { }
				StringBuilder reporte = new StringBuilder();
				foreach (string comando in diario) reporte.Append(comando + "\n");
				Trama(Encoding.ASCII.GetBytes(reporte.ToString()));
				if (texto == "I0Z") diario.Clear();
			}
			else
			{
				diario.Add(texto);
				Enviar(ACK);
			}
		}
		// STX data ETX LRC: the ENQ answer (status, error) and every text frame.
		static void Trama(byte[] datos)
		{
			List<byte> trama = new List<byte> { STX };
			trama.AddRange(datos);
			trama.Add(ETX);
			trama.Add(Lrc(datos));
			Enviar(trama.ToArray());
		}
		static void Enviar(params byte[] bytes)
		{
			linea.Write(bytes, 0, bytes.Length);
		}
	}
}
