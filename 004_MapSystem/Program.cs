// The program's start: binds the options, registers every part's services and maps the endpoints.
// Each part's lines stand in their own section below.

var builder = WebApplication.CreateBuilder(args);

// ---- 002 Core: options, catalog, settings ----

// ---- 003 DataStores ----

// ---- 007 Styles / 006 Rendering ----

// ---- 008 Tiles ----

// ---- 001 Orchestrator ----

// ---- 005 Ogc services ----

// ---- 005 Admin, auth, backup ----

// ---- 004 UI ----

var app = builder.Build();

// ---- middleware ----

// ---- endpoints: 005 Ogc services ----

// ---- endpoints: 005 Admin, auth, backup, cluster ----

// ---- endpoints: 004 UI ----

app.Run();

/// <summary>The program's start; public so that tests can host it.</summary>
public partial class Program;
