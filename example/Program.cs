using System;

// ldc.i4 42
Console.WriteLine(new InstructionEmitter(new byte[] { 0x20, 0x2A, 0x00, 0x00, 0x00 }).Run(typeof(int)));
// the byte constant 0xFF
Console.WriteLine(new InstructionEmitter(new byte[] { 0x1F, 0xFF }).Run(typeof(int)));
// ldc.i4 0, then ldarg 0 (it pops the 0 first), read as short
byte[] load = { 0x20, 0x00, 0x00, 0x00, 0x00, 0xFE, 0x09, 0x00, 0x00 };
Console.WriteLine(new InstructionEmitter(load, (ushort)65535).Run(typeof(short)));
