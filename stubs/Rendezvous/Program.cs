// Stand-in for the cloud rendezvous server, which can't be had here: runs it until stopped.
// Without --urls it listens on http://127.0.0.1:5080.
RALLAVIO.Rendezvous.RendezvousServer.Create(args).Run();
