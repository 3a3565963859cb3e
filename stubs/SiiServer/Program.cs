// Stand-in for the SII's web services (boleta REST API, DTE SOAP services and upload, folio
// request portal) on this machine: `dotnet run --project stubs/SiiServer --urls http://127.0.0.1:5080`,
// then point SiiClient at it with SII_URL=http://127.0.0.1:5080.
SiiServer.SiiStandIn.Create(args).Run();
