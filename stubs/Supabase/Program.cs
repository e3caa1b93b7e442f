// Stand-in serwera Supabase dla kasy: uruchamia Stub i wypisuje zasiane konta, karty i kody.
using SupabaseStub;

var app = Stub.Create(args, out var stub);
await app.StartAsync();
stub.Print(app.Urls);
await app.WaitForShutdownAsync();
