/*
 * Pays the amount given as the first argument, prints the JSON response, and exits 0 on success.
 */
using System;
using GeIdeaIntegrationCom;

class Program
{
    static int Main(String[] args)
    {
        bool success = new GeIdeaIntegrationComClass().doOperation(args[0]);
        Console.WriteLine(GeIdeaIntegrationComClass.responseString);
        return success ? 0 : 1;
    }
}
