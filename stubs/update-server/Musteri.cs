// Stand-in for the new version of the sender program, served by the stand-in update server (see README).
using System;

class Musteri
{
    static void Main()
    {
        Console.WriteLine("Yeni sürüm başladı: " + AppDomain.CurrentDomain.BaseDirectory);
    }
}
