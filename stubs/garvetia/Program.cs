// Stand-in for the garvetia web service: starts the stub server (see GarvetiaStub).
using Garvetia.Stub;

GarvetiaStub.Build(args).Run();
