// Stand-in for the game's web server (not the real one): keeps what it is sent in memory and the uploaded
// files in a folder of its own. Start: dotnet run --project stubs/GameServer --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;

public static class GameServer
{
    public static void Main(string[] args) => Create(args).Run();

    static readonly JsonSerializerOptions json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    record Score(string token, string songId, string difficulty, int score);
    record Upload(string songID, string songTitle, string composer, string added_date);

    public static WebApplication Create(string[] args)
    {
        WebApplication app = WebApplication.CreateBuilder(args).Build();
        string folder = Directory.CreateTempSubdirectory("game-server-").FullName;
        List<Score> best = new List<Score>();
        List<string> plays = new List<string>();
        List<Upload> uploads = new List<Upload>();
        object gate = new object();

        // スコアを受け取り、その曲・難易度のランキングを返す
        app.MapPost("/record/record.php", (HttpRequest request) =>
        {
            IFormCollection form = request.Form;
            string token = form["token"], songId = form["song_id"], difficulty = form["difficulty"];
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrEmpty(songId) || !int.TryParse(form["score"], out int score)) return "invalid request";
            lock (gate)
            {
                plays.Add(songId);
                Score mine = best.FirstOrDefault(s => s.token == token && s.songId == songId && s.difficulty == difficulty);
                if (mine == null || score > mine.score)
                {
                    best.Remove(mine);
                    best.Add(new Score(token, songId, difficulty, score));
                }
                List<Score> ranking = best.Where(s => s.songId == songId && s.difficulty == difficulty).OrderByDescending(s => s.score).ToList();
                var records = ranking.Select(s => new { rank = ranking.FindIndex(r => r.score == s.score) + 1, player_name = s.token, s.score }).ToList();
                return JsonSerializer.Serialize(new { total = records.Count, my_record = records.First(r => r.player_name == token), ranking_data = records }, json);
            }
        });

        // 譜面と曲を受け取り、新しい曲IDで保存する
        app.MapPost("/upload/upload.php", async (HttpRequest request) =>
        {
            if (!request.HasFormContentType) return "missing form";
            IFormCollection form = await request.ReadFormAsync();
            foreach (string field in new[] { "token", "title", "compose" }) if (!form.ContainsKey(field)) return "missing " + field;
            foreach (string file in new[] { "chart", "mp3" }) if (form.Files[file] == null) return "missing " + file;
            lock (gate)
            {
                string id = "p" + (uploads.Count + 1);
                foreach ((string part, string ext) in new[] { ("chart", ".chart"), ("mp3", ".mp3") })
                    using (FileStream f = File.Create(Path.Combine(folder, id + ext))) form.Files[part].CopyTo(f);
                uploads.Add(new Upload(id, form["title"], form["compose"], DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            }
            return "succeeded";
        });

        // アップロードされた譜面の一覧
        app.MapPost("/upload/players-song.php", (HttpRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.Form["token"])) return "invalid request";
            string files = $"{request.Scheme}://{request.Host}/files/";
            lock (gate)
            {
                return JsonSerializer.Serialize(uploads.Select(u => new
                {
                    u.songID, u.songTitle, u.composer, plays = plays.Count(p => p == u.songID),
                    chartURL = files + u.songID + ".chart", wavURL = files + u.songID + ".mp3", u.added_date
                }), json);
            }
        });

        app.MapGet("/files/{name}", (string name) =>
        {
            string path = Path.Combine(folder, Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, name.EndsWith(".mp3") ? "audio/mpeg" : "text/plain") : Results.NotFound();
        });
        return app;
    }
}
