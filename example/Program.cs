using System;
using Agilent.Cdf.DataAccess;

// Wraps N doubles (first argument, 100000 by default) and reads them back, as a caller would.
int count = args.Length > 0 ? int.Parse(args[0]) : 100000;
double[] source = new double[count];
for (int i = 0; i < count; ++i)
    source[i] = i * 0.5;

ListValue list = new ListValue(source);
Console.WriteLine("Length: " + list.Length);
Console.WriteLine("ElementType: " + list.ElementType);
Console.WriteLine("First: " + list[0]);
Console.WriteLine("Last: " + list[count - 1]);

// FillBuffer copies at most one segment a call: advance the offset until it returns 0.
byte[] buffer = new byte[5000];
int offset = 0, read;
while ((read = list.FillBuffer(buffer, offset)) > 0)
    offset += read;
Console.WriteLine("Bytes read by FillBuffer: " + offset);
