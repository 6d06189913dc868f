// Part of the NF-e library stand-in: the Unimake stand-in (distribution) reads what this SEFAZ stand-in authorised.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Unimake.Business.DFe")]
