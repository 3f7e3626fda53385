using System;
using System.IO;
using System.Text;
using System.IO.Ports;
using System.Threading;

namespace MELVEZO
{
	public class Branevio
	{
		private System.IO.Ports.SerialPort Port                                                                                      = new System.IO.Ports.SerialPort();
		private string Mensaje                                                                                                      ;
        private string estado                                                                                                       ;
        private string comPort                                                                                                      ;
        private char STX																											= ' ';
        private char ETX																											= ' ';
        private char LRC																											= ' ';
		private string envio 																										;
		private string status_Error                                                                                                 ;
		private string status                                                                                                       ;
		private string error                                                                                                        ;
		private bool statusPort																										= false;
		public Branevio(string Puerto)
		{
			// The constructor ignores the result of OpenFpctrl. Check StatusPort afterwards.
			OpenFpctrl(Puerto);
		}
		public string ComPort
		{
			get
			{
				return comPort;
			}
		}
		public bool StatusPort
		{
			get
			{
				return statusPort;
			}
		}
		public string Envio
		{
			get
			{
				return envio;
			}
		}
		public string Estado
		{
			get
			{
				return estado;
			}
		}
		public string Status_Error
		{
			get 
			{ 
				return status_Error; 
			}
		}
		//----------------------------------------------------------------------------------------
		private void Do_XOR(string cmd)
		{
			int XOR = 0;
			foreach (char c in cmd)
			{
				XOR = XOR ^ c;
			}
			// The LRC is the XOR of every character of cmd and then of ETX (3), so STX is not
			// covered. Example: cmd "AB" gives 65 ^ 66 = 3, then 3 ^ 3 = 0. An empty cmd leaves
			// XOR at 0 and gives an LRC of 3.
			LRC = (char)(XOR ^ ETX);
		}
		//----------------------------------------------------------------------------------------
        private int SendCmd_Archivos(string cmd)
		{
			STX = (char)(2);
			ETX = (char)(3);
			Do_XOR(cmd);
			Mensaje = STX + cmd + ETX + LRC;
			try
			{
				Port.Write(Mensaje);
				// The reply size is taken after a fixed 1 s pause, so bytes that arrive later are
				// not counted.
				Thread.Sleep(1000);
				return Port.BytesToRead;
			}
			catch (System.IO.IOException ex)
			{
				estado = "Error... " + ex.Message;
				return (0);
			}
			catch (System.ArgumentNullException ex)
			{
				estado = "Error... " + ex.Message;
				return (0);
			}
		}
		//----------------------------------------------------------------------------------------
		private string DarStatus_Error(int st, int er)
		{
			// Each raw byte is mapped to a two-digit status code. An unlisted value leaves status
			// null.
			status = null; error = null;
			if (st == 48) { status = "00"; } else if (st == 64) { status="01"; } else if (st == 65) { status = "02"; } else if (st == 66) { status = "03"; } else if (st == 96) { status = "04"; } else if (st == 97) { status = "05"; } else if (st == 98) { status = "06"; } else if (st == 112) { status = "07"; } else if (st == 113) { status = "08"; } else if (st == 114) { status = "09"; } else if (st == 108) { status = "10"; } else if (st == 109) { status = "11"; } else if (st == 110) { status = "12"; };
			
		    // Both 65 and 71 map to error "01". An unlisted byte leaves error null.
		    if (er == 64) { error = "00"; }else if(er == 65){ error = "01"; }else if(er == 66){ error = "02";  }else if(er == 67){ error = "03";  }else if(er == 80){ error = "50";  }else if(er == 84){ error = "54";  }else if(er == 88){ error = "58";  }else if(er == 92){ error = "5C";  }else if(er == 96){ error = "60";  }else if(er == 100){ error = "64"; }else if(er == 108){ error = "6C"; }else if(er == 112){ error = "70"; }else if(er == 128){ error = "80"; }else if(er == 137){ error = "89"; }else if(er == 144){ error = "90"; }else if(er == 145){ error = "91"; }else if(er == 153){ error = "99"; }else if(er == 71){ error = "01"; };
			status_Error = status + "   " + error;
			return status_Error;
		}
		//----------------------------------------------------------------------------------------
		//----------------------------------------------------------------------------------------
		public bool OpenFpctrl(string Puerto)
		{  
			try
			{ 
				Port.PortName = Puerto;
				Port.BaudRate = 9600;
				Port.DataBits = 8;
				Port.StopBits = System.IO.Ports.StopBits.One;
				Port.Parity = System.IO.Ports.Parity.Even;
				Port.ReadBufferSize = 256;
				Port.WriteBufferSize = 256;
				Port.Encoding = System.Text.Encoding.Default;
				// A read that gets no byte within 5 s ends in a TimeoutException.
				Port.ReadTimeout = 5000;
				// DTR and RTS are raised only after Open. comPort and statusPort are set only on
				// success.
				Port.Open();
				comPort = Port.PortName;
				Port.DtrEnable = true;
				Port.RtsEnable = true;
				statusPort = true;
				return true;
			}
			catch (System.IO.IOException)
			{
				return false;
			}
			catch (System.UnauthorizedAccessException)
			{
				return false;
			}
			catch (System.ArgumentNullException)
			{
				return false;
			}
		}
		//----------------------------------------------------------------------------------------
		//----------------------------------------------------------------------------------------
		public void CloseFpctrl()
		{
			Port.Close();
			statusPort = false;
		}
		//----------------------------------------------------------------------------------------
		//----------------------------------------------------------------------------------------
		public bool CheckFprinter() 
		{
		    char S;
		    int L;
		    int st,er;	
		    // This reopens with the last successfully opened name and fails when that open fails.
		    // If no open ever succeeded, ComPort is null.
		    if (!StatusPort && !OpenFpctrl(ComPort)) return false;
		    // 5 (ENQ) asks for status. The reply is ACK, status, error and two more bytes, read
		    // one at a time with pauses.
		    S = (char)(5);
		    Port.Write(S.ToString());
		    Thread.Sleep(200);
            L = Port.BytesToRead;
		    if (L != 0)
		    {
		        // El primer valor es un reconocimiento que no importa
		        Port.ReadChar();
		        Thread.Sleep(200);
		        // st and er are read only to consume them. Nothing here decodes them.
		        st = Port.ReadChar();
                Thread.Sleep(200);
		        er = Port.ReadChar();
                Thread.Sleep(200);
		        // Estos son el tercer y cuarto byte que no importan
		        Port.ReadChar();
                Thread.Sleep(200);
		        Port.ReadChar();
		        return true;
		    }
		    else
		    {
		        return false;
		    }
		}
		//----------------------------------------------------------------------------------------
		//----------------------------------------------------------------------------------------
		//Enviar comandos fiscales STX [ Data ] ETX LRC
		//----------------------------------------------------------------------------------------
		public bool SendCmd(string cmd)  
		{
			int Respuesta;
			STX = (char)(2);
			ETX = (char)(3);
			Do_XOR(cmd);
			Mensaje = STX + cmd + ETX + LRC;
			Port.Write(Mensaje);
			// Only a single 6 (ACK) byte counts as success. Any other byte, or none within the
			// read timeout, reports error code 89.
			try { Respuesta = Port.ReadChar(); } catch (System.TimeoutException) { Respuesta = 0; }
			if (Respuesta == 6)
			{
				envio = "Status: 00  Error: 00";
				return true;
			}
			else
			{
				envio = "Status: 00  Error: 89";
				return false;
			} 
		}
		//----------------------------------------------------------------------------------------
		//----------------------------------------------------------------------------------------
		//Archivos de Texto STX [ Data ] ETX LRC
		//----------------------------------------------------------------------------------------
		public int SendFileCmd(string file) 
		{
			string line;
			int cont = 0;
			try
			{
				using FileStream fs = new FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read);
				using StreamReader reader = new StreamReader(fs);
				// The inner loop reads to end of file, so the outer loop runs once. Each line is
				// sent as one framed command, blank lines included.
				while (reader.Peek() > -1)
				{
					while ((line = reader.ReadLine()) != null)
					{	            	
						// The ACK result of each line is discarded. cont counts lines sent, not
						// lines the printer accepted.
						SendCmd(line);
						cont++;
				  	}
				}
				reader.Close();
				estado = "OK...";
				return cont;
			}	
			catch (System.IO.FileNotFoundException ex)
			{
				estado = "Error... " + ex.Message;
				return (-1);
			}
			catch (System.IO.IOException ex)
			{
				estado = "Error... " + ex.Message;
				return (0);
			}
		}
		//----------------------------------------------------------------------------------------
		//----------------------------------------------------------------------------------------
		//STX [ Data ] ETX LRC
		//----------------------------------------------------------------------------------------
		public bool UploadStatusCmd(string Cmd, string file)
		{	
			long Cont = 0;
			int Lenght = 0;
			try
			{
				using StreamWriter writer = new StreamWriter(file);
				Lenght = SendCmd_Archivos(Cmd);
				int MyChar = 0;
				char varchar = (char)(32);
				string Menssage = "";
				// The loop reads all but the last byte and keeps those between index 0 (STX) and
				// the last two (ETX, LRC). The last byte is read after the loop.
				int L2 = Lenght - 2;
				int L3 = Lenght - 1;
				Lenght--;
			    // If SendCmd_Archivos returned 0, for example after an exception it caught, Lenght
			    // becomes -1. The loop is then skipped, and the ReadChar after it fails when no
			    // byte comes within the read timeout.
			    while (Cont < Lenght)        
				{
					MyChar = Port.ReadChar();
					// Skipped bytes are still read so that the port buffer stays in step. Only the
					// bytes between them are kept as text.
					if (Cont == 0 || Cont == L2 || Cont == L3) { Menssage = Menssage + ""; } else { varchar = (char)(MyChar); Menssage = Menssage + varchar; }
					Cont++;
				}
				Port.ReadChar();
				// Newlines are removed so the reply is written as a single line.
				Menssage = Menssage.Replace("\n", "");
				char ack = (char)(6);
				string ackn = ack.ToString();
				// ACK tells the printer that the reply was received.
				Port.Write(ackn);
				writer.WriteLine(Menssage);
				writer.Close();
				estado = "OK...";
				return true;
			}
			catch (System.IO.IOException ex)
			{
				estado = "Error... " + ex.Message;
				return false;
			}
			catch (System.ArgumentNullException ex)
			{
				estado = "Error... " + ex.Message;
				return false;
			}
			catch (System.TimeoutException ex)
			{
				estado = "Error... " + ex.Message;
				return false;
			}
		   
		}
		//----------------------------------------------------------------------------------------
        //----------------------------------------------------------------------------------------
		//I0X STX [ Data ] ETX LRC
		//I0Z STX [ Data ] ETX LRC
		//----------------------------------------------------------------------------------------
		public bool UploadReportCmd(string Cmd, string file)
		{	
			long Cont = 0;
			int Lenght =0;
			try
			{
				using StreamWriter writer = new StreamWriter(file);
				SendCmd_Archivos(Cmd);				
				// The first reply byte is dropped before ACK (6) is sent to ask for the report
				// data.
				Port.ReadChar();
				char ack = (char)(6);
				string ackn = ack.ToString() + "";
				Port.Write(ackn);
				// The report is expected to be fully buffered after this fixed 5 s wait. Bytes
				// that arrive later are not counted in Lenght and stay in the port buffer.
				Thread.Sleep(5000);
				Lenght = Port.BytesToRead;
				int MyChar = 0;
				char varchar = (char)(32);
				string Menssage = "";
				// L2 and L3 are taken before the decrement, as in UploadStatusCmd. With
				// 10 buffered bytes, indexes 0, 8 and 9 are skipped, the loop runs to index 8, and
				// the one remaining byte is read after it.
				int L2 = Lenght - 2;
				int L3 = Lenght - 1;
				Lenght--;				
				while (Cont < Lenght)        
				{
					MyChar = Port.ReadChar();
					if (Cont == 0 || Cont == L2 || Cont == L3) { Menssage = Menssage + ""; } else { varchar = (char)(MyChar); Menssage = Menssage + varchar; }
					Cont++;
				}
				Port.ReadChar();
				Menssage = Menssage.Replace("\n", "");
				ack = (char)(6);
				ackn = ack.ToString();
				Port.Write(ackn);
				Thread.Sleep(2000);
				writer.WriteLine(Menssage);
				writer.Close();
                estado = "OK...";
				return true;
			}
			catch (System.IO.IOException ex)
			{
				estado = "Error... " + ex.Message;
				return false;
			}
			catch (System.ArgumentNullException ex)
			{
				estado = "Error... " + ex.Message;
				return false;
			}
			catch (System.TimeoutException ex)
			{
				estado = "Error... " + ex.Message;
				return false;
			}
		} 
		//----------------------------------------------------------------------------------------
        //----------------------------------------------------------------------------------------
		//Read Status y Read Error
		//----------------------------------------------------------------------------------------
		public bool ReadFpStatus()
		{
		    char S = (char)(5);
		    int Lenght = 0;
		    int st, er;
		    try
		    {
		        Port.Write(S.ToString());
		        // This first BytesToRead read is overwritten after the pause, so only the second
		        // one counts.
		        Lenght = Port.BytesToRead;
		        Thread.Sleep(500);
		        Lenght = Port.BytesToRead;
		        if (Lenght != 0)
		        {
                    Thread.Sleep(500);
		            // El primer valor es un reconocimiento que no importa
                    Port.ReadChar();
		            Thread.Sleep(500);
		            st = Port.ReadChar();
                    Thread.Sleep(500);
		            er = Port.ReadChar();
                    Thread.Sleep(500);
		            // Estos son el tercer y cuarto byte que no importan
		            Port.ReadChar();
                    Thread.Sleep(500);
		            Port.ReadChar();
		            DarStatus_Error(st, er);
		            // status or error is null when its byte is unlisted.
		            if (status != null && error != null)
		            {
                        estado         = "OK...";
		                return true;
		            }
		            else
		            {
                        estado = "No hay Repuesta";
		                return false;
		            }
		            
		        }
		        else
		        {
                    // No reply is reported as status 00 with error 89, the same code SendCmd uses
                    // for a missing ACK.
                    DarStatus_Error(48,137);
		            return false;
		        }
                
		    }
		    catch (System.IO.IOException ex)
			{
				estado = "Error... " + ex.Message;
				return false;
			}
			catch (System.ArgumentNullException ex)
			{
				estado = "Error... " + ex.Message;
				return false;
			}
		}
    }
}
