// Stand-in for the Lanvonix server's gateway_api.php, which cannot be had here: a small working replacement for running IxbeLix.
// Usage: dotnet run --project stubs/LanvonixApi -- PORT TOKEN SIGNALS_FILE
// Each line of SIGNALS_FILE is "ACCOUNT CODE" and its line number is the signal's id; the file is read anew on every request.
using System.Net;
using System.Text;
using System.Text.Json;

HttpListener listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
listener.Start();
Console.WriteLine($"Lanvonix API stub: http://127.0.0.1:{args[0]}/gateway_api.php, signals from {args[2]}");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    var query = context.Request.QueryString;
    object answer = new { success = false };
    if (query["action"] == "get_new_signals" && query["token"] == args[1])
    {
        int.TryParse(query["last_id"], out int lastId);
        string[] lines = File.ReadAllLines(args[2]);
        var signals = new List<object>();
        for (int i = Math.Max(lastId, 0); i < lines.Length; i++)
        {
            string[] parts = lines[i].Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 2)
            {
                signals.Add(new { id = i + 1, account = parts[0], code = parts[1] });
            }
        }
        answer = new { success = true, signals };
    }

    string json = JsonSerializer.Serialize(answer);
    Console.WriteLine($"{context.Request.RawUrl} -> {json}");
    byte[] data = Encoding.UTF8.GetBytes(json);
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(data, 0, data.Length);
    context.Response.Close();
}
