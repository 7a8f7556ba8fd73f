// A stand-in for the regulator's services, for running and testing the library on this machine:
// Shafafiya's SOAP web service, its claim checker and the usage portal, per ../shared/wire.md.
// Accounts come from --account LOGIN:PASSWORD:LICENSE (repeatable) and files live in memory.
// It is not the regulator's service and holds none of its rules beyond what wire.md names.
using ShafafiyaStandIn;

StandIn.Build(args).Run();
