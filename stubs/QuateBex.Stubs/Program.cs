// Stand-in server for QuateBex's worker, Supabase auth and realtime speech-to-text servers, for tries
// and tests on one machine: dotnet run --project stubs/QuateBex.Stubs -- --urls http://127.0.0.1:5099
QuateBex.Stubs.StandInServer.Create(args).Run();
