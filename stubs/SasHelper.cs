// Stand-in for the client's SAS helper service: serves the named pipe WelmeVoSasHelper and answers
// the line "capabilities" with "trusted_signer_v1", one connection at a time, until it is stopped.
using System.IO;
using System.IO.Pipes;

public static class SasHelper
{
    public static void Main()
    {
        while (true)
        {
            using (NamedPipeServerStream pipe = new NamedPipeServerStream("WelmeVoSasHelper", PipeDirection.InOut))
            {
                pipe.WaitForConnection();
                StreamReader reader = new StreamReader(pipe);
                StreamWriter writer = new StreamWriter(pipe);
                writer.AutoFlush = true;
                if (reader.ReadLine() == "capabilities")
                {
                    writer.WriteLine("trusted_signer_v1");
                }
            }
        }
    }
}
