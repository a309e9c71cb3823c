// The host's part, as Android's: points the app at the shop's server given as the argument, then starts the device.
if( args.Length > 0 )
	SolvoTia.App.ServerUrl = args[0];
Android.Device.Run( System.Console.In, System.Console.Out );
