// Stand-in for the relay that forwards alerts to Telegram, which can't be had here: takes
// POST /send-notification with { title, message } on port 5001 and prints each notification.
var app = WebApplication.Create(args);
app.MapPost("/send-notification", (Notification notification) => Console.WriteLine($"[{notification.Title}] {notification.Message}"));
app.Run("http://localhost:5001");

record Notification(string Title, string Message);
