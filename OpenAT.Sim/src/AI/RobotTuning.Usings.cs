using OpenAT.Sim.Airport;
using OpenAT.Sim.Core;
using OpenAT.Sim.Fleet;
using OpenAT.Sim.Management;
using OpenAT.Sim.Plane;

namespace OpenAT.Sim.AI;
