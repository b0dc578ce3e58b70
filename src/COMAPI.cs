namespace CommLib;

/// <summary>COMポートの状態が変化した時に発生するイベントハンドラ</summary>
public delegate void CommLineEventHandler(object sender, CommLineEventArgs args);

/// <summary>COMポートからデータが送信された時に発生するイベントハンドラ</summary>
public delegate void CommSendEventHandler(object sender, CommSendEventArgs args);

/// <summary>COMポートへデータが受信された時に発生するイベントハンドラ</summary>
public delegate void CommReceiveEventHandler(object sender, CommReceiveEventArgs args);

/// <summary>COMポートのファイル転送が終了した時に発生するイベントハンドラ</summary>
public delegate void CommTransferEndEventHandler(object sender, CommTransferEndEventArgs args);

/// <summary>COMポートでエラーが発生した時に発生するイベントハンドラ</summary>
public delegate void CommErrorEventHandler(object sender, CommErrorEventArgs args);
